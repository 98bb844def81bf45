namespace RenlaNor.Infrastructure.CustomEvents
{
    /// <summary>
    /// One Bluetooth device whose connection, pairing or battery changed.
    /// </summary>
    public class BluetoothDeviceConnectionChangedEventArgs : EventArgs
    {
        public string DeviceId { get; init; } = string.Empty;

        public string DeviceName { get; init; } = string.Empty;

        public string ClientName { get; init; } = string.Empty;

        public bool IsPaired { get; init; }

        public bool IsConnected { get; init; }

        public int BatteryLevel { get; init; }
    }
}
