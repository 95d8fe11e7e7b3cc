namespace SolteVex.UsbDetection
{
    /// <summary>
    /// A USB vendor and product ID.
    /// </summary>
    class UsbIdentity
    {
        public int VID { get; set; }

        public int PID { get; set; }
    }
}
