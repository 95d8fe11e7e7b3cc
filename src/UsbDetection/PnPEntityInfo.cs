namespace SolteVex.UsbDetection
{
    /// <summary>
    /// One plugged USB device. Version is its bcdDevice revision as text, e.g. "3102".
    /// </summary>
    record PnPEntityInfo(string DeviceID, string? Name, int VendorID, int ProductID, string? Service, string Version);
}
