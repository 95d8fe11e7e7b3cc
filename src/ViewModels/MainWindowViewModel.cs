/*
 * Drives a one-window flow that rewrites an attached USB device's BCD device value with an
 * external tool. DeviceDetection reports the device list, and OnDeviceListChanged resets the
 * state, picks the single matching adapter and calls UpdateDevice. UpdateDevice runs the tool only
 * after the user has pressed start. The start command toggles between arming a run and stopping
 * one. Stage, Device, Progress and Error are observable properties the view binds to, with derived
 * flags refreshed through NotifyPropertyChangedFor.
 */
namespace SolteVex.ViewModels
{
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using SolteVex.UsbDetection;
    using SolteVex.Utils;
    using SolteVex.Views;
    using System.Diagnostics;

    partial class MainWindowViewModel : ObservableObject
    {
        private static readonly UsbIdentity IDENTITY_SD4900 = new UsbIdentity { VID = 0x17E9, PID = 0x6023 };
        private static readonly UsbIdentity IDENTITY_DEVICE = new UsbIdentity { VID = 0x0BDA, PID = 0x8153 };
        /// <summary>
        /// The version string a written device reports, compared against PnPEntityInfo.Version and
        /// passed to the tool as the value to write.
        /// </summary>
        private static readonly string TARGET_BCDID = "3102";

        [ObservableProperty]
        private string appVersion;

        [ObservableProperty]
        private bool isStart;

        [NotifyPropertyChangedFor(nameof(IsNotStopping))]
        [ObservableProperty]
        private bool isStopping;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsUpdating))]
        private MainViewStage stage;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDeviceDetected))]
        private PnPEntityInfo? device;

        [ObservableProperty]
        private int progress;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsError))]
        private System.Exception? error;

        private DeviceDetection usbDetection;

        /// <summary>
        /// Replaced with a new source each time a run is armed, and cancelled when the user stops.
        /// </summary>
        private CancellationTokenSource? cancelSignal;

        public bool IsDeviceDetected => this.Device != null;

        public bool IsNotStopping => !IsStopping;

        public bool IsUpdating => this.Stage == MainViewStage.UPDATING;

        public bool IsError => this.Error != null;

        public MainWindowViewModel()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
            this.AppVersion = $"{version.Major}.{version.Minor}.{version.Build}";

            this.usbDetection = new DeviceDetection();
            // Device changes arrive through this handler for the life of the view model, so
            // UpdateDevice is reached from here as well as from the start command.
            this.usbDetection.OnChanged += this.OnDeviceListChanged;
        }

        [RelayCommand]
        private async Task StartButtonPressedAsync()
        {
            try
            {
                // One button toggles: a press while started stops, clears Error and picks the
                // waiting stage by whether an adapter is present.
                if (this.IsStart)
                {
                    this.cancelSignal?.Cancel();
                    this.IsStopping = true;
                    this.IsStart = false;
                    this.Error = null;
                    this.Stage = this.Device == null ? MainViewStage.WAIT_FOR_DEVICE : MainViewStage.WAIT_FOR_START;
                }
                else
                {
                    this.cancelSignal = new CancellationTokenSource();
                    this.IsStart = true;
                    // If an adapter is already attached the tool runs now. Otherwise UpdateDevice
                    // returns, and the run happens when OnDeviceListChanged finds one.
                    await this.UpdateDevice();
                }
            }
            finally
            {

                // Cleared whichever branch ran, so IsStopping is true only while the stop branch
                // executes.
                this.IsStopping = false;
            }
        }

        private async Task OnDeviceListChanged(List<PnPEntityInfo> list)
        {
            // Every list change resets the view before filtering, so unplugging the adapter
            // returns to WAIT_FOR_DEVICE with no stale error or progress.
            this.Stage = MainViewStage.WAIT_FOR_DEVICE;
            this.Device = null;
            this.Progress = 0;
            this.Error = null;

            var devices = list.FindAll(item => item.VendorID == IDENTITY_DEVICE.VID && item.ProductID == IDENTITY_DEVICE.PID);
            if (devices.Count == 0)
            {
                return;
            }
            else if (devices.Count > 1)
            {
                // Two or more matching adapters leave Device null and show this error instead of
                // updating either one.
                this.Error = new InvalidOperationException("Do not plug more than one device at same time.");
                return;
            }

            this.Device = devices.First();

            // Connected
            await this.UpdateDevice();
        }

        private async Task UpdateDevice()
        {
            // The adapter this run is for: a list change during the tool run may replace or clear
            // Device.
            var device = this.Device;
            try
            {
                // When the run is not armed or a stop is in progress, the view reports waiting for
                // the user rather than running the tool.
                if (!this.IsStart || this.IsStopping)
                {
                    this.Stage = MainViewStage.WAIT_FOR_START;
                    return;
                }
                else if (device == null)
                {
                    return;
                }

                this.Stage = MainViewStage.UPDATING;
                // An adapter already at TARGET_BCDID counts as done without running the tool. The
                // re-enumerated adapter also reaches SUCCESS this way.
                if (device.Version == TARGET_BCDID)
                {
                    // Device BCDID has been updated. Complete.
                    this.Error = null;
                    this.Stage = MainViewStage.SUCCESS;
                    this.Progress = 100;
                    return;
                }

                // Only stdout is read, with a 5000 ms limit on the read and the exit. /hdrst follows
                // the write, so the adapter is expected to drop off and re-enumerate, which fires
                // OnDeviceListChanged again.
                var message = await RunProgramAsync(AppDomain.CurrentDomain.BaseDirectory + "/Tools/WIN_USB_PGTOOL_v2.0.13/x64/RTUNicPG64.exe", "/efuse /bcddev " + TARGET_BCDID + " /hdrst", 5000);
                // Success is judged only by this text in stdout, so the empty result from a
                // timeout or kill fails the check.
                if (message.Contains("Write BCD_DEVICE Successfully."))
                {
                    // Device becomes a copy of the captured adapter with Version set to the
                    // target.
                    this.Device = new PnPEntityInfo(device.DeviceID, device.Name, device.VendorID, device.ProductID, device.Service, TARGET_BCDID);
                    this.Error = null;
                    this.Stage = MainViewStage.SUCCESS;
                    this.Progress = 100;
                    return;
                }

                // Any other output becomes the error message, through the catch below.
                throw new InvalidOperationException(message);
            }
            catch (Exception ex)
            {
                // The adapter stays shown, with its Version replaced by "Failed".
                this.Device = new PnPEntityInfo(device!.DeviceID, device.Name, device.VendorID, device.ProductID, device.Service, "Failed");
                this.Stage = MainViewStage.FAILURE;
                this.Error = ex;
            }
        }

        /// <summary>
        /// Starts the program hidden, in its own folder, with stdout redirected. Returns all of its
        /// output, or an empty string if reading or exiting exceeds timeoutMillis or throws.
        /// </summary>
        private static async Task<string> RunProgramAsync(string programPath, string args, int timeoutMillis = 5000)
        {
            var exeFile = new FileInfo(programPath);
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = programPath,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = exeFile.DirectoryName
                }
            };

            // Start process
            process.Start();
            try
            {
                // Wait for output and exit or this timeout
                using var cancelToken = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMillis));
                // The timeout starts before the output is read, so a tool that stalls without
                // closing its output is stopped too.
                var output = await process.StandardOutput.ReadToEndAsync().WaitAsync(cancelToken.Token);

                // Uses the same token, so timeoutMillis bounds the read and the exit together; for
                // example, 4000 ms spent reading leaves 1000 ms to exit.
                await process.WaitForExitAsync(cancelToken.Token);

                // Close
                process.Close();
                process.Dispose();

                // Result
                return output;
            }
            catch (Exception)
            {
                // Kill process
                process.Kill();
                // An empty string signals failure to the caller, and any partial output is
                // discarded.
                return "";
            }
        }
    }
}
