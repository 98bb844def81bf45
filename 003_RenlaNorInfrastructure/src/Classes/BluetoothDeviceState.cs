namespace RenlaNor.Infrastructure.Classes
{
    /// <summary>
    /// One Bluetooth device as the host reports it.
    /// </summary>
    public class BluetoothDeviceState
    {
        public string DeviceId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string ClientName { get; set; } = string.Empty;

        public bool IsPaired { get; set; }

        public bool IsConnected { get; set; }

        public int BatteryLevel { get; set; }
    }
}
