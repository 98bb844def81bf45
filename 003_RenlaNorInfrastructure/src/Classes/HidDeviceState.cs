namespace RenlaNor.Infrastructure.Classes
{
    /// <summary>
    /// One enumerated HID interface as the host reports it. Ids are decimal strings (HidSharp's
    /// ProductID.ToString()); strings default to empty and SerialPorts to an empty array, so a
    /// state built field by field never hands out null.
    /// </summary>
    public class HidDeviceState
    {
        public string DevicePath { get; set; } = string.Empty;

        /// <summary>
        /// The same for every interface of one physical device (its container id), empty when none is known.
        /// </summary>
        public string DeviceKey { get; set; } = string.Empty;

        public string ProductId { get; set; } = string.Empty;

        public string VendorId { get; set; } = string.Empty;

        public string ReleaseNumber { get; set; } = string.Empty;

        public int ReleaseNumberBcd { get; set; }

        public string Manufacturer { get; set; } = string.Empty;

        public string SerialNumber { get; set; } = string.Empty;

        public string FileSystemName { get; set; } = string.Empty;

        public string FriendlyName { get; set; } = string.Empty;

        public string ProductName { get; set; } = string.Empty;

        public string FullString { get; set; } = string.Empty;

        /// <summary>
        /// The catalogue name of the device, set by discovery.
        /// </summary>
        public string ClientName { get; set; } = string.Empty;

        public byte[]? RawReportDescriptor { get; set; }

        public string[] SerialPorts { get; set; } = Array.Empty<string>();

        public bool IsConnected { get; set; }
    }
}
