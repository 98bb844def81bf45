/*
 * Exercises the SmartInfinite key mapping, macro, actuation and extended keys services against
 * SmartInfiniteStandInDevice. Each test reads the device's tables with SmartInfiniteProtocol to
 * see what a service stored. Every test builds its own devices. A device built with remappable
 * false, DiscardsWrites or Answers false shows how a service reports a refused, lost or unanswered
 * exchange. The last test also uses the key mapping service to place a pointer that the extended
 * keys reader must repair.
 */
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Infrastructure.Services;
using RenlaNor.Stubs.Devices;

namespace RenlaNor.Tests.Infrastructure;

public class SmartInfiniteServiceTests
{
    private static readonly KeyMatrixRecord F12 = new(0x10, 0x00, 0x45);

    [Fact]
    public async Task KeyRemapIsWrittenReadBackAndVerified()
    {
        var device = new SmartInfiniteStandInDevice();
        var service = new SmartInfiniteKeyMappingService(device, "Aress");

        Assert.True(await service.SetKeyMappingAsync(5, F12.Type, F12.CodeLow, F12.CodeHigh));

        Assert.Equal(F12, SmartInfiniteProtocol.ReadSlot(device.Snapshot(SmartInfiniteProtocol.CmdReadKeyInfo), 5));
        var matrix = await service.ReadKeyMatrixAsync();
        Assert.NotNull(matrix);
        // Slot 5 read straight from the device and slot 5 from the service's own read both equal
        // F12.
        Assert.Equal(F12, matrix[5]);
    }

    [Fact]
    public async Task KeyRemapFailsWhenRefusedDiscardedOrUnanswered()
    {
        var noKeys = new SmartInfiniteStandInDevice(remappable: false);
        Assert.False(await new SmartInfiniteKeyMappingService(noKeys, "Aress").SetKeyMappingAsync(5, F12.Type, F12.CodeLow, F12.CodeHigh));

        var discarding = new SmartInfiniteStandInDevice { DiscardsWrites = true };
        Assert.False(await new SmartInfiniteKeyMappingService(discarding, "Aress").SetKeyMappingAsync(5, F12.Type, F12.CodeLow, F12.CodeHigh));
        // The dropped write left slot 5 unchanged, which agrees with the false returned.
        Assert.NotEqual(F12, SmartInfiniteProtocol.ReadSlot(discarding.Snapshot(SmartInfiniteProtocol.CmdReadKeyInfo), 5));

        var silent = new SmartInfiniteStandInDevice { Answers = false };
        // No answer makes the read return null rather than a matrix.
        Assert.Null(await new SmartInfiniteKeyMappingService(silent, "Aress").ReadKeyMatrixAsync());
    }

    [Fact]
    public async Task MacroLibraryIsStoredAndADiscardedUploadIsRejected()
    {
        var entries = new[]
        {
            new MacroLibraryEntry(0, MacroRepeatMode.PlayCount, new[] { new MacroEvent(0x04, true, 20), new MacroEvent(0x04, false, 20) }, 3),
            new MacroLibraryEntry(1, MacroRepeatMode.WhileHeld, new[] { new MacroEvent(0x05, true, 10), new MacroEvent(0xF1, true, 10) }, 1),
        };
        var device = new SmartInfiniteStandInDevice(SmartInfiniteStandInDevice.CyrexProductId, "Cyrex");

        Assert.True(await new SmartInfiniteMacroService(device, "Cyrex").UploadMacrosAsync(entries));
        // The buffer is sized by the device's MacroBytes and equals the whole macro table the
        // device holds. The service therefore packs both entries exactly as EncodePacked does, and
        // EncodePacked counts one dropped mouse event for these entries.
        var expected = SmartInfiniteMacroEncoder.EncodePacked(entries, SmartInfiniteStandInDevice.MacroBytes);
        Assert.Equal(1, expected.DroppedMouseEvents);
        Assert.Equal(expected.Buffer, device.Snapshot(SmartInfiniteProtocol.CmdReadMacroInfo));

        var discarding = new SmartInfiniteStandInDevice { DiscardsWrites = true };
        // The discarding device uses the default Aress ids, unlike the Cyrex above.
        Assert.False(await new SmartInfiniteMacroService(discarding, "Aress").UploadMacrosAsync(entries));
    }

    [Fact]
    public async Task ActuationIsWrittenForTheBoardAndPerKeyAndReadBack()
    {
        var device = new SmartInfiniteStandInDevice();
        var service = new SmartInfiniteActuationService(device, "Aress");
        var board = new KeyboardActuationValues(200, 180, true, 50, 40);
        var key = new KeyboardActuationValues(120, 100, false, 20, 20);

        Assert.True(await service.WriteAsync(board));
        // board is written for every key and key only for key 3.
        Assert.True(await service.WriteKeysAsync(new[] { 3 }, key));

        var state = await service.ReadAsync();
        Assert.NotNull(state);
        Assert.Equal(board, state.Values);
        Assert.Equal(key, state.PerKeyValues[3]);
        // Key 4 was never written per key and reads back the board values, so WriteKeysAsync
        // overrides only the keys it lists.
        Assert.Equal(board, state.PerKeyValues[4]);
        // StepMicrometres is reported from the device rather than fixed in the service.
        Assert.Equal(SmartInfiniteStandInDevice.TravelStepMicrometres, state.Limits.StepMicrometres);

        var discarding = new SmartInfiniteStandInDevice { DiscardsWrites = true };
        Assert.False(await new SmartInfiniteActuationService(discarding, "Aress").WriteAsync(board));
    }

    [Fact]
    public async Task ExtendedKeysAreWrittenAndReadBackAsEntries()
    {
        var device = new SmartInfiniteStandInDevice();
        var service = new SmartInfiniteExtendedKeysService(device, "Aress");
        var hold = new ExtendedKeyCode(0x10, 0x02, 0x00);
        var tap = new ExtendedKeyCode(0x10, 0x00, 0x29);
        var wanted = new[] { ExtendedKeyEntry.RapidSnap(31, 33), ExtendedKeyEntry.ModTap(30, 200, hold, tap) };

        Assert.Equal(ExtendedKeysWriteResult.Verified, await service.WriteAsync(wanted));

        var read = await service.ReadAsync();
        Assert.Equal(ExtendedKeysReadStatus.Read, read.Status);
        // Both sides are ordered by Slot1, because the read may return entries in another order.
        Assert.Equal(wanted.OrderBy(e => e.Slot1), read.State!.Entries.OrderBy(e => e.Slot1));
        // The two entries take 16 bytes, so FreeBytes is the device's advanced key area size minus
        // 16.
        Assert.Equal(SmartInfiniteStandInDevice.AdvancedKeyAreaBytes - 16, read.State.FreeBytes);
        // Every pointer written here leads to a record, so nothing was repaired.
        Assert.False(read.State.Repaired);

        // The Fn key and a slot past the matrix are refused before anything is written.
        Assert.Equal(ExtendedKeysWriteResult.Rejected, await service.WriteAsync(new[] { ExtendedKeyEntry.RapidSnap(SmartInfiniteStandInDevice.FnSlot, 33) }));
        Assert.Equal(ExtendedKeysWriteResult.Rejected, await service.WriteAsync(new[] { ExtendedKeyEntry.RapidSnap(31, 200) }));
    }

    [Fact]
    public async Task ExtendedKeysResetADanglingPointerAndReportUnsupportedBoards()
    {
        var device = new SmartInfiniteStandInDevice();
        // A Rapid Snap pointer into an empty area: the matrix names a record that is not there.
        Assert.True(await new SmartInfiniteKeyMappingService(device, "Aress").SetKeyMappingAsync(20, SmartInfiniteProtocol.TypeExtendedRapidSnap, 0x40, 0x00));

        var read = await new SmartInfiniteExtendedKeysService(device, "Aress").ReadAsync();
        // Reading reports Repaired and resets slot 20 to the value at slot 20 in the default key
        // table.
        Assert.True(read.State!.Repaired);
        Assert.Equal(
            SmartInfiniteProtocol.ReadSlot(device.Snapshot(SmartInfiniteProtocol.CmdReadDefaultKeyInfo), 20),
            SmartInfiniteProtocol.ReadSlot(device.Snapshot(SmartInfiniteProtocol.CmdReadKeyInfo), 20));

        var noKeys = new SmartInfiniteStandInDevice(remappable: false);
        // A board that cannot be remapped reports Unsupported, a status distinct from a failed
        // read.
        Assert.Equal(ExtendedKeysReadStatus.Unsupported, (await new SmartInfiniteExtendedKeysService(noKeys, "Aress").ReadAsync()).Status);
    }
}
