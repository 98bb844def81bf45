/*
 * Narrows, merges and converts device state for the gRPC layer. FilterDevices keeps allowed HID
 * entries, GroupByDevice collapses entries for one device, and a Map overload builds a
 * HidDeviceResponse. Bluetooth connection events become a BluetoothDeviceState, and then a
 * BluetoothDeviceResponse, through the other two Map overloads.
 */
using RenlaNor.GrpcDependencies.Device;
using RenlaNor.Infrastructure.Classes;
using Google.Protobuf.WellKnownTypes;
using RenlaNor.Infrastructure.CustomEvents;


namespace RenlaNor.DeviceHost.Helpers
{
    public static class DevicesHelper
    {
        /// <summary>
        /// Both IDs must match the same map entry, ignoring case, so "ABCD" matches "abcd". An
        /// empty allowedDevices yields nothing. The query is deferred and rescans allowedDevices
        /// for each device, but the null checks throw at call time.
        /// </summary>
        public static IEnumerable<HidDeviceState> FilterDevices(this IEnumerable<HidDeviceState> fullList, IEnumerable<DeviceMap> allowedDevices)
        {
            ArgumentNullException.ThrowIfNull(fullList);
            ArgumentNullException.ThrowIfNull(allowedDevices);

            return fullList
                .Where(x => allowedDevices
                    .Any(ad =>
                        string.Equals(ad.ProductId, x.ProductId, StringComparison.OrdinalIgnoreCase) && 
                        string.Equals(ad.VendorId, x.VendorId, StringComparison.OrdinalIgnoreCase)));

        }

        /// <summary>
        /// Entries that agree on ProductId, VendorId and DeviceKey become one entry, and these keys
        /// compare case-sensitively, unlike in FilterDevices. Descriptive fields come from the
        /// first entry, while the ports of every entry are concatenated: entries with COM3 and COM5
        /// yield one state holding both. Duplicate ports are kept, and each entry's SerialPorts
        /// must be non-null.
        /// </summary>
        public static IEnumerable<HidDeviceState> GroupByDevice(this IEnumerable<HidDeviceState> list)
        {
            return list
                .GroupBy(c => new { c.ProductId, c.VendorId, c.DeviceKey })
                .Select(g => new HidDeviceState
                {
                    ProductId = g.Key.ProductId,
                    VendorId = g.Key.VendorId,
                    DeviceKey = g.Key.DeviceKey,
                    FriendlyName = g.First().FriendlyName,
                    ClientName = g.First().ClientName,
                    ReleaseNumber = g.First().ReleaseNumber,
                    ReleaseNumberBcd = g.First().ReleaseNumberBcd,
                    Manufacturer = g.First().Manufacturer,
                    SerialPorts = g.SelectMany(x => x.SerialPorts).ToArray(),
                    SerialNumber = g.First().SerialNumber,
                    ProductName = g.First().ProductName,
                });
        }
        public static HidDeviceResponse Map(HidDeviceState hidDeviceState)
        {
            ArgumentNullException.ThrowIfNull(hidDeviceState);
            // Protobuf string setters reject null, so DeviceKey falls back to empty.
            // LastTimeUpdated is the time of mapping, and UtcNow gives Timestamp.FromDateTime the
            // UTC value it requires.
            return new HidDeviceResponse
            {
                ProductId = hidDeviceState.ProductId,
                VendorId = hidDeviceState.VendorId,
                FriendlyName = hidDeviceState.FriendlyName,
                Manufacturer = hidDeviceState.Manufacturer,
                ProductName = hidDeviceState.ProductName,
                ReleaseNumber = hidDeviceState.ReleaseNumber,
                ReleaseNumberBcd = hidDeviceState.ReleaseNumberBcd,
                SerialNumber = hidDeviceState.SerialNumber,
                SerialPorts = { hidDeviceState.SerialPorts },
                ClientName = hidDeviceState.ClientName,
                DeviceKey = hidDeviceState.DeviceKey ?? string.Empty,
                LastTimeUpdated = Timestamp.FromDateTime(DateTime.UtcNow)
            };
        }

        public static BluetoothDeviceState Map(BluetoothDeviceConnectionChangedEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            // Copies the event fields one to one and sets no timestamp yet.
            return new BluetoothDeviceState
            {
                DeviceId = e.DeviceId,
                Name = e.DeviceName,
                ClientName = e.ClientName,
                IsPaired = e.IsPaired,
                IsConnected = e.IsConnected, 
                BatteryLevel = e.BatteryLevel
            };
        }
        
        public static BluetoothDeviceResponse Map(BluetoothDeviceState bluetoothDeviceState)
        {
            ArgumentNullException.ThrowIfNull(bluetoothDeviceState);
            // LastTimeUpdated is again the moment of mapping, not of the connection change.
            return new BluetoothDeviceResponse
            {
                DeviceId = bluetoothDeviceState.DeviceId,
                Name = bluetoothDeviceState.Name,
                IsConnected = bluetoothDeviceState.IsConnected,
                IsPaired = bluetoothDeviceState.IsPaired,
                LastTimeUpdated = Timestamp.FromDateTime(DateTime.UtcNow),
                ClientName = bluetoothDeviceState.ClientName,
                BatteryLevel = bluetoothDeviceState.BatteryLevel
            };
        }
    }
}
