/*
 * Drives the Rampage, Raster and T800 keyboard services against their device classes and checks
 * the bytes each device ends up holding: key tables, lighting blocks and macro slots. Each test
 * builds fresh devices, so no state is shared between them. Setting DiscardsWrites, RejectsWrites
 * or Answers to false on a device shows that the service reports the lost, refused or unanswered
 * exchange as false or null.
 */
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Services;
using RenlaNor.Stubs.Devices;

namespace RenlaNor.Tests.Infrastructure;

public class KeyboardServiceTests
{
    private static readonly KeyMatrixRecord Space = new(0x10, 0x00, 0x2C);

    [Fact]
    public async Task RampageKeyTableIsPatchedAndVerified()
    {
        var device = new RampageStandInDevice();
        var service = new RampageKeyboardKeyMappingService(device);

        Assert.True(await service.SetKeyMappingAsync(10, Space.Type, Space.CodeLow, Space.CodeHigh));

        var table = device.Snapshot(SmartInfiniteProtocol.CmdReadKeyInfo);
        Assert.Equal(Space, RampageProtocol.ReadSlot(table, 10));
        // Slot 11 still equals the default table's slot 11. The service therefore changes only the
        // one slot rather than rewriting the table.
        Assert.Equal(RampageProtocol.ReadSlot(device.Snapshot(SmartInfiniteProtocol.CmdReadDefaultKeyInfo), 11), RampageProtocol.ReadSlot(table, 11));
        Assert.Equal(Space, (await service.ReadKeyMatrixAsync())![10]);

        // Index 128 is refused, so the accepted range ends below 128.
        Assert.False(await service.SetKeyMappingAsync(128, Space.Type, Space.CodeLow, Space.CodeHigh));
        var discarding = new RampageStandInDevice { DiscardsWrites = true };
        // Writes to this device are dropped, so the mapping never appears on the device and the
        // call returns false.
        Assert.False(await new RampageKeyboardKeyMappingService(discarding).SetKeyMappingAsync(10, Space.Type, Space.CodeLow, Space.CodeHigh));
    }

    [Fact]
    public async Task RampageLightingBlockIsSent()
    {
        var device = new RampageStandInDevice();

        Assert.True(await new RampageKeyboardRgbService(device).SetLedColorAsync(10, 20, 30, effect: 4, brightness: 255, speed: 1));

        var block = device.Lighting;
        // The colour lands at bytes 6 to 8, the same place the host test reads it; bytes 15 to 24
        // come out as 0xFF.
        Assert.Equal(new byte[] { 0x0A, 4, 4, 0, 0, 10, 20, 30, 0x07 }, block[1..10]);
        Assert.All(block[15..25], b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public async Task RasterSettingsBlockGetsTheLightFieldsAndKeepsTheRest()
    {
        var device = new RasterStandInDevice();
        // before holds the block as read before the call, so the untouched bytes can be compared
        // afterwards.
        var before = device.Block;

        Assert.True(await new RasterKeyboardRgbService(device).SetLedColorAsync(10, 20, 30, effect: 4, brightness: 255, speed: 1));

        var block = device.Block;
        // The same light fields are written twice, at bytes 1 to 9 and 11 to 19. In the first
        // copy, byte 6 keeps its earlier value; in the second, byte 16 is zero. Everything from
        // byte 29 on is unchanged.
        Assert.Equal(new byte[] { 0, 4, 100, 6, 0, before[6], 10, 20, 30 }, block[1..10]);
        Assert.Equal(new byte[] { 0, 4, 100, 6, 0, 0, 10, 20, 30 }, block[11..20]);
        Assert.Equal(before[29..], block[29..]);

        // A refused write and a device that gives no answer both make the call return false.
        Assert.False(await new RasterKeyboardRgbService(new RasterStandInDevice { RejectsWrites = true }).SetLedColorAsync(1, 2, 3, 4, 255, 1));
        Assert.False(await new RasterKeyboardRgbService(new RasterStandInDevice { Answers = false }).SetLedColorAsync(1, 2, 3, 4, 255, 1));
    }

    [Fact]
    public async Task T800LightingEffectIsStored()
    {
        var device = new T800StandInDevice();

        Assert.True(await new T800KeyboardRgbService(device).SetLedColorAsync(10, 20, 30, effect: 2, brightness: 255, speed: 1));

        Assert.Equal((false, false, (byte)3, (byte)5, (byte)4, (byte)0x08, (byte)10, (byte)20, (byte)30), device.Lighting);
        // Effect 0xED with zero colour, brightness and speed sets MainOff on the same device that
        // the previous call lit.
        Assert.True(await new T800KeyboardRgbService(device).SetLedColorAsync(0, 0, 0, effect: 0xED, brightness: 0, speed: 0));
        Assert.True(device.Lighting.MainOff);
    }

    [Fact]
    public async Task T800KeyIsRemappedAndARejectedOrUnansweredDeviceFails()
    {
        var device = new T800StandInDevice();
        var service = new T800KeyboardKeyMappingService(device, "T800");

        Assert.True(await service.SetKeyMappingAsync(7, 0x00, 0x00, 0x2A));
        // Index 7 is stored exactly as given, and ReadKeyMatrixAsync returns it at index 7.
        Assert.Equal(new KeyMatrixRecord(0x00, 0x00, 0x2A), device.Matrix[7]);
        Assert.Equal(new KeyMatrixRecord(0x00, 0x00, 0x2A), (await service.ReadKeyMatrixAsync())![7]);

        var rejecting = new T800StandInDevice { RejectsWrites = true };
        Assert.False(await new T800KeyboardKeyMappingService(rejecting, "T800").SetKeyMappingAsync(7, 0x00, 0x00, 0x2A));
        // A device that does not answer makes ReadKeyMatrixAsync return null rather than a matrix.
        Assert.Null(await new T800KeyboardKeyMappingService(new T800StandInDevice { Answers = false }, "T800").ReadKeyMatrixAsync());
    }

    [Fact]
    public async Task T800MacroIsUploadedAndAMismatchIsRejected()
    {
        var entry = new MacroLibraryEntry(0, MacroRepeatMode.PlayCount,
            new[] { new MacroEvent(0x04, true, 15), new MacroEvent(0x04, false, 15) }, 2);
        var device = new T800StandInDevice();

        Assert.True(await new T800KeyboardMacroService(device, "T800").UploadMacrosAsync(new[] { entry }));

        var blob = Ry5088MacroEncoder.Encode(entry).Blob;
        Assert.Equal(blob, device.MacroSlot(0)[..blob.Length]);
        // Only slot 0 receives the blob; slot 1 stays all zeros because the upload holds a single
        // entry, at index 0.
        Assert.All(device.MacroSlot(1), b => Assert.Equal(0, b));

        var discarding = new T800StandInDevice { DiscardsWrites = true };
        Assert.False(await new T800KeyboardMacroService(discarding, "T800").UploadMacrosAsync(new[] { entry }));
    }
}
