/*
 * Checks how the main view model reacts to device lists and how WMI values become device entries.
 * PlugAsync reaches the view model's private usbDetection through reflection and calls its
 * OnChanged delegate directly, so a test can report any list at once, with no WMI and no polling
 * delay; OTHER and Adapter build the entries those lists hold.
 */
namespace SolteVex.Tests
{
    using SolteVex.UsbDetection;
    using SolteVex.ViewModels;
    using SolteVex.Views;
    using System.Reflection;
    using Xunit;

    public class MainWindowViewModelTests
    {
        internal static readonly PnPEntityInfo OTHER = new PnPEntityInfo(@"USB\VID_046D&PID_C077\1", "Mouse", 0x046D, 0xC077, "HidUsb", "7200");

        /// <summary>
        /// Adapter entries differ only in the serial at the end of DeviceID and in the version, so
        /// two serials stand for two identical adapters plugged together.
        /// </summary>
        internal static PnPEntityInfo Adapter(string version, string serial = "1") =>
            new PnPEntityInfo(@"USB\VID_0BDA&PID_8153\" + serial, "USB 10/100/1000 LAN", 0x0BDA, 0x8153, "rtux64w10", version);

        /// <summary>
        /// Reports a device list the way DeviceDetection does: through the view model's own
        /// usbDetection and its OnChanged handler.
        /// </summary>
        internal static Task PlugAsync(MainWindowViewModel viewModel, params PnPEntityInfo[] devices)
        {
            var detection = typeof(MainWindowViewModel).GetField("usbDetection", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(viewModel);
            // A field-like event keeps its delegate in a private field of the same name, which is
            // what this reads; with no subscriber the value is null and the call below throws.
            var onChanged = (Func<List<PnPEntityInfo>, Task>)typeof(DeviceDetection).GetField("OnChanged", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(detection)!;
            return onChanged(devices.ToList());
        }

        [Fact]
        public async Task DeviceListChangesShowTheOneAdapter()
        {
            var viewModel = new MainWindowViewModel();

            // OTHER is listed beside one adapter, and the assertions expect that adapter to be the
            // one shown.
            await PlugAsync(viewModel, OTHER, Adapter("3000"));
            Assert.Equal(MainViewStage.WAIT_FOR_START, viewModel.Stage);
            Assert.True(viewModel.IsDeviceDetected);
            Assert.Equal("3000", viewModel.Device!.Version);

            // Same VID and PID with different serials gives no Device and an error, as asserted
            // next.
            await PlugAsync(viewModel, Adapter("3000"), Adapter("3000", "2"));
            Assert.Null(viewModel.Device);
            Assert.Equal("Do not plug more than one device at same time.", viewModel.Error!.Message);

            // A list with no adapter clears both Device and Error and goes back to
            // WAIT_FOR_DEVICE.
            await PlugAsync(viewModel, OTHER);
            Assert.Equal(MainViewStage.WAIT_FOR_DEVICE, viewModel.Stage);
            Assert.Null(viewModel.Device);
            Assert.Null(viewModel.Error);
        }

        [Fact]
        public void WmiValuesBecomeOneEntryPerUsbDevice()
        {
            // The first ID has REV_3000 and matches, so the entry gets VID 0x0BDA, PID 0x8153 and
            // version "3000"; ToInfo returns there and never reaches the second ID.
            var device = DeviceDetection.ToInfo(@"USB\VID_0BDA&PID_8153\1", "USB 10/100/1000 LAN", "rtux64w10", [@"USB\VID_0BDA&PID_8153&REV_3000", @"USB\VID_0BDA&PID_8153"]);
            Assert.Equal(Adapter("3000"), device);

            // Both IDs of the interface child end in MI_00, so neither matches the anchored
            // pattern; the battery has no USB ID at all.
            Assert.Null(DeviceDetection.ToInfo(@"USB\VID_0BDA&PID_8153&MI_00\6&1", "Interface", null, [@"USB\VID_0BDA&PID_8153&REV_3000&MI_00", @"USB\VID_0BDA&PID_8153&MI_00"]));
            Assert.Null(DeviceDetection.ToInfo(@"ACPI\PNP0C0A\1", "Battery", null, [@"ACPI\PNP0C0A"]));
        }
    }
}
