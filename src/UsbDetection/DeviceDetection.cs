namespace SolteVex.UsbDetection
{
    using System.Management;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Watches the plugged USB devices through WMI. The whole list is reported once, then again
    /// each time it changes, on the thread that created this object.
    /// </summary>
    class DeviceDetection
    {
        // Interface children end in "&MI_xx" and so do not match: one device is never counted twice.
        private static readonly Regex HARDWARE_ID = new Regex(@"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})&REV_([0-9A-F]{4})$", RegexOptions.IgnoreCase);

        public event Func<List<PnPEntityInfo>, Task>? OnChanged;

        public DeviceDetection()
        {
            _ = this.WatchAsync();
        }

        private async Task WatchAsync()
        {
            List<PnPEntityInfo>? last = null;
            while (true)
            {
                // WMI is touched only after this wait, so the subscriber is in place and
                // construction never throws where WMI is missing.
                await Task.Delay(1000);
                var list = await Task.Run(Query);
                if (last != null && list.SequenceEqual(last))
                {
                    continue;
                }

                last = list;
                if (this.OnChanged != null)
                {
                    await this.OnChanged(list);
                }
            }
        }

        private static List<PnPEntityInfo> Query()
        {
            using var searcher = new ManagementObjectSearcher("SELECT DeviceID, Name, Service, HardwareID FROM Win32_PnPEntity");
            var list = new List<PnPEntityInfo>();
            foreach (var entity in searcher.Get())
            {
                var info = ToInfo((string)entity["DeviceID"], (string?)entity["Name"], (string?)entity["Service"], (string[]?)entity["HardwareID"]);
                if (info != null)
                {
                    list.Add(info);
                }
            }

            return list;
        }

        /// <summary>
        /// Turns one entity's values into a device, taking VID, PID and REV from a hardware ID
        /// such as USB\VID_0BDA&amp;PID_8153&amp;REV_3000; null when it has no such ID.
        /// </summary>
        public static PnPEntityInfo? ToInfo(string deviceId, string? name, string? service, string[]? hardwareIds)
        {
            foreach (var hardwareId in hardwareIds ?? [])
            {
                var match = HARDWARE_ID.Match(hardwareId);
                if (match.Success)
                {
                    return new PnPEntityInfo(deviceId, name, Convert.ToInt32(match.Groups[1].Value, 16), Convert.ToInt32(match.Groups[2].Value, 16), service, match.Groups[3].Value);
                }
            }

            return null;
        }
    }
}
