/*
 * Drives the Start button command together with device reports, then checks the stage, progress,
 * version and eFuse file. xUnit builds a new class instance for each test, so each one gets a
 * fresh view model, and the constructor deletes the eFuse file first. Tests that expect a write to
 * succeed seed the file with "3000\n" and expect it to read "3102\n" afterwards.
 */
namespace SolteVex.Tests
{
    using Nito.AsyncEx;
    using SolteVex.ViewModels;
    using SolteVex.Views;
    using Xunit;
    using static SolteVex.Tests.MainWindowViewModelTests;

    /// <summary>
    /// Start and Stop, with the stand-in for the vendor's tool; its eFuse file is shared, so these
    /// run in one class, one after another.
    /// </summary>
    public class ProgrammingTests
    {
        /// <summary>
        /// The tests seed this file and check what it holds once a write is done.
        /// </summary>
        private static readonly string EFUSE = Path.Combine(AppContext.BaseDirectory, "Tools", "WIN_USB_PGTOOL_v2.0.13", "x64", "efuse");

        private readonly MainWindowViewModel viewModel = new MainWindowViewModel();

        public ProgrammingTests()
        {
            // File.Delete does not throw when the file is missing, so every test starts with no
            // file; the failing write and the not-written-again test both depend on that.
            File.Delete(EFUSE);
        }

        [Fact]
        public async Task StartThenPlugWritesTheRevision()
        {
            File.WriteAllText(EFUSE, "3000\n");

            // Start comes before any adapter here, so programming has to begin from the device
            // report that follows.
            await this.viewModel.StartButtonPressedCommand.ExecuteAsync(null);
            await PlugAsync(this.viewModel, Adapter("3000"));

            Assert.Equal(MainViewStage.SUCCESS, this.viewModel.Stage);
            Assert.Equal(100, this.viewModel.Progress);
            // The device shown afterwards carries the target revision 3102, not the plugged 3000.
            Assert.Equal("3102", this.viewModel.Device!.Version);
            Assert.Equal("3102\n", File.ReadAllText(EFUSE));
        }

        [Fact]
        public void AdapterDroppingOffDuringTheWriteKeepsTheResult()
        {
            File.WriteAllText(EFUSE, "3000\n");

            // On one thread, as under the window's dispatcher: the reset drops the adapter while
            // the tool still runs.
            AsyncContext.Run(async () =>
            {
                await PlugAsync(this.viewModel, Adapter("3000"));
                // The task is kept, not awaited, so the empty report below arrives while Start is
                // still running.
                var start = this.viewModel.StartButtonPressedCommand.ExecuteAsync(null);
                await PlugAsync(this.viewModel);
                await start;
            });

            // The result stays SUCCESS with version 3102 even though the last report listed no
            // devices.
            Assert.Equal(MainViewStage.SUCCESS, this.viewModel.Stage);
            Assert.Equal("3102", this.viewModel.Device!.Version);
        }

        [Fact]
        public async Task FailedWriteShowsTheToolOutput()
        {
            await PlugAsync(this.viewModel, Adapter("3000"));
            await this.viewModel.StartButtonPressedCommand.ExecuteAsync(null);

            // No eFuse file was seeded, so the write fails; Error holds the tool's output and the
            // version reads "Failed".
            Assert.Equal(MainViewStage.FAILURE, this.viewModel.Stage);
            Assert.Equal("No adapter was found.\n", this.viewModel.Error!.Message);
            Assert.Equal("Failed", this.viewModel.Device!.Version);
        }

        [Fact]
        public async Task AdapterAtTargetIsNotWrittenAgain()
        {
            await this.viewModel.StartButtonPressedCommand.ExecuteAsync(null);
            // An adapter already at 3102 ends in SUCCESS without the file ever being created.
            await PlugAsync(this.viewModel, Adapter("3102"));

            Assert.Equal(MainViewStage.SUCCESS, this.viewModel.Stage);
            Assert.False(File.Exists(EFUSE));
        }

        [Fact]
        public async Task StopReturnsToWaiting()
        {
            await PlugAsync(this.viewModel, Adapter("3000"));
            await this.viewModel.StartButtonPressedCommand.ExecuteAsync(null);
            // A second press acts as Stop: IsStart turns false and, with the adapter still listed,
            // the stage returns to WAIT_FOR_START.
            await this.viewModel.StartButtonPressedCommand.ExecuteAsync(null);
            Assert.False(this.viewModel.IsStart);
            Assert.Null(this.viewModel.Error);
            Assert.Equal(MainViewStage.WAIT_FOR_START, this.viewModel.Stage);

            // With the adapter gone, the same Start-then-Stop ends in WAIT_FOR_DEVICE instead.
            await PlugAsync(this.viewModel);
            await this.viewModel.StartButtonPressedCommand.ExecuteAsync(null);
            await this.viewModel.StartButtonPressedCommand.ExecuteAsync(null);
            Assert.False(this.viewModel.IsStart);
            Assert.Equal(MainViewStage.WAIT_FOR_DEVICE, this.viewModel.Stage);
        }
    }
}
