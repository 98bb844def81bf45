/*
 * Checks that a device push message round-trips through protobuf bytes unchanged. It also checks
 * that the generated classes are bound to the device service's embedded descriptor.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.Tests.GrpcDependencies;

public class DeviceContractTests
{
    [Fact]
    public void DevicePushSurvivesTheWireAndIsReadByTheCheckedInDescriptor()
    {
        var push = new SubscribeOnDevicesResponse
        {
            RequestId = 7,
            SenderType = SenderType.Usb,
            BatteryChange = new BatteryChange { VendorId = 0x3554, ProductId = 0xF58A, DeviceKey = "usb-1-2", Known = true, Percent = 64, IsCharging = true }
        };
        push.HidEntries.Add(new HidDeviceResponse
        {
            VendorId = "13652",
            ProductId = "62858",
            ClientName = "Taipan",
            DeviceKey = "usb-1-2",
            LastTimeUpdated = Timestamp.FromDateTime(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc)),
            CatalogEntry = new DeviceCatalogEntry()
        });
        push.HidEntries[0].SerialPorts.Add("port-a");

        var bytes = push.ToByteArray();
        // ToByteArray followed by Parser.ParseFrom is a full wire round trip. The generated Equals
        // compares every field, including the repeated SerialPorts and the Timestamp.
        var parsed = SubscribeOnDevicesResponse.Parser.ParseFrom(bytes);

        Assert.Equal(push, parsed);
        Assert.Equal("Taipan", parsed.HidEntries[0].ClientName);
        Assert.Equal(64, parsed.BatteryChange.Percent);

        // The embedded descriptor is what both ends share: a message class generated from another
        // schema would carry field numbers that the descriptor reads differently.
        var descriptor = DeviceserviceReflection.Descriptor.FindTypeByName<Google.Protobuf.Reflection.MessageDescriptor>("SubscribeOnDevicesResponse");
        // Assert.Same requires the very object found by name in the file descriptor, not merely an
        // equal one.
        Assert.Same(SubscribeOnDevicesResponse.Descriptor, descriptor);
        var dynamic = descriptor.Parser.ParseFrom(bytes);
        // Parsing with the descriptor's own parser and writing the message again gives the same
        // bytes.
        Assert.Equal(bytes, dynamic.ToByteArray());
        Assert.Equal("device.Device", Device.Descriptor.FullName);
        // The service exposes exactly 19 methods, so adding or removing an RPC changes this count.
        Assert.Equal(19, Device.Descriptor.Methods.Count);
    }
}
