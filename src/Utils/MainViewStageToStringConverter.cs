/*
 * Maps each MainViewStage value to one of five strings set on the converter, so a view binding can
 * show stage-specific text chosen in markup. Conversion runs one way only.
 */
using SolteVex.Views;
using System.Globalization;
using System.Windows.Data;

namespace SolteVex.Utils
{
    internal class MainViewStageToStringConverter : IValueConverter
    {
        public string? WaitForDevice { get; set; }

        public string? WaitForStart { get; set; }

        public string? Updating { get; set; }

        public string? Success { get; set; }

        public string? Failure { get; set; }

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-stage value throws on this cast.
            switch ((MainViewStage)value)
            {
                case MainViewStage.WAIT_FOR_DEVICE:
                    return WaitForDevice;
                case MainViewStage.WAIT_FOR_START:
                    return WaitForStart;
                case MainViewStage.UPDATING:
                    return Updating;
                case MainViewStage.SUCCESS:
                    return Success;
                // Any value outside the named stages falls through to the Failure text, the same
                // as FAILURE.
                default:
                case MainViewStage.FAILURE:
                    return Failure;
            }
        }

        public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only stage-to-text conversion is supported, so a two-way binding that writes back
            // will throw.
            throw new NotImplementedException();
        }
    }
}
