/*
 * Reads, rewrites and summarises fixed-size per-slot travel records held back to back in one byte
 * area, and converts step counts to and from hundredths of a millimetre. ValidateGeometry checks
 * decoded device info against the area length; the other methods trust the recordBytes they are
 * given and share no state. ReadSlot is the single decoder behind ReadAllSlots and ReduceMajority.
 * PatchAllSlots and PatchSlots write the same four words, bytes 0 to 7 of each record, so
 * BottomDeadZone and any bytes after it in a record are left as they were.
 */
namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Per-slot travel records of the patchable travel area.
///
/// Wire record = 10 bytes, little-endian u16 words:
///   +0 Down      (press/activation depth, steps)
///   +2 Up        (release margin, steps)
///   +4 QuickDown (RapidTrigger flag | RT sensitivity)
///   +6 QuickUp   (RT deactivation)
///   +8 BottomDeadZone
///
/// ReduceMajority's RTEnable tie (exact 50/50 split) resolves to false.
/// </summary>
public static class SmartInfiniteTravelArea
{
    public const int DownOffset = 0;
    public const int UpOffset = 2;
    public const int QuickDownOffset = 4;
    public const int QuickUpOffset = 6;
    public const int BottomDeadZoneOffset = 8;
    /// <summary>
    /// Smallest record that holds all five u16 words; ValidateGeometry rejects any
    /// TravelRecordBytes below it.
    /// </summary>
    public const int MinRecordBytes = 10;

    /// <summary>QuickDown word: the two top bits carry the RT flag, the low
    /// 14 bits the sensitivity.</summary>
    private const int RtFlagMask = 0xC000;
    /// <summary>
    /// Of the two flag bits only bit 14 means RapidTrigger on, so 0xC000 reads as off.
    /// </summary>
    private const int RtFlagActive = 0x4000;
    private const int RtValueMask = 0x3FFF;

    /// <summary>Record geometry guard against the decoded travel record.</summary>
    public static bool ValidateGeometry(SmartInfiniteDeviceInfo info, int areaLength)
        => info.IsValid
           && info.TravelSlots > 0
           && info.TravelRecordBytes >= MinRecordBytes
           && info.TravelStepMicrometres > 0
           && info.TravelAreaBytes == areaLength
           && info.PressMaxSteps > info.PressMinSteps
           && info.PressMinSteps >= 0
           && info.RtMaxSteps > info.RtMinSteps;

    /// <summary>
    /// Steps times micrometres gives micrometres, and adding 5 before dividing by 10 rounds to the
    /// nearest hundredth of a millimetre; for example, 3 steps at 25 µm gives 75 + 5 = 80, then 80
    /// / 10 = 8.
    /// </summary>
    public static int StepsToCentiMm(int steps, int stepMicrometres)
        => (int)((long)steps * stepMicrometres + 5) / 10;

    /// <summary>
    /// Reverses StepsToCentiMm by adding half a step before dividing so the result rounds to the
    /// nearest step; for example, 8 hundredths at 25 µm gives (80 + 12) / 25 = 3. A zero step size
    /// throws DivideByZeroException.
    /// </summary>
    public static int CentiMmToSteps(int centiMm, int stepMicrometres)
        => (int)((long)centiMm * 10 + stepMicrometres / 2) / stepMicrometres;

    /// <summary>Decode one slot record (LSB-first, structurally bounded).</summary>
    public static (int Press, int Release, bool RapidTrigger, int QuickPress, int QuickRelease)
        ReadSlot(ReadOnlySpan<byte> area, int recordBytes, int slot)
    {
        // There is no bounds check of its own, so a slot past the area's end makes Slice throw
        // ArgumentOutOfRangeException.
        var record = area.Slice(slot * recordBytes, recordBytes);
        // QuickDown is split into the flag bits and a 14-bit sensitivity, so the returned
        // QuickPress never includes the flag.
        var quickDown = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(QuickDownOffset));
        return (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(DownOffset)),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(UpOffset)),
                (quickDown & RtFlagMask) == RtFlagActive,
                quickDown & RtValueMask,
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(QuickUpOffset)));
    }

    /// <summary>
    /// Patch ALL slots to one profile value (RT flag OR'd into QuickDown;
    /// BottomDeadZone stays untouched).
    /// </summary>
    public static void PatchAllSlots(
        Span<byte> area, int recordBytes,
        int pressSteps, int releaseSteps,
        bool rapidTrigger, int quickPressSteps, int quickReleaseSteps)
    {
        // Masking keeps the sensitivity out of the flag bits; for example, 20 steps with
        // RapidTrigger gives 0x0014 | 0x4000 = 0x4014. The other three values are truncated to 16
        // bits by the casts.
        var quickDown = (ushort)((quickPressSteps & RtValueMask) | (rapidTrigger ? RtFlagActive : 0));
        // The condition stops before a trailing partial record, which is left unchanged.
        for (var offset = 0; offset + recordBytes <= area.Length; offset += recordBytes)
        {
            var record = area.Slice(offset, recordBytes);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(DownOffset), (ushort)pressSteps);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(UpOffset), (ushort)releaseSteps);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(QuickDownOffset), quickDown);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(QuickUpOffset), (ushort)quickReleaseSteps);
        }
    }

    /// <summary>Patch ONLY the given slots; out-of-range slots are skipped.</summary>
    public static void PatchSlots(
        Span<byte> area, int recordBytes, IReadOnlyCollection<int> slots,
        int pressSteps, int releaseSteps,
        bool rapidTrigger, int quickPressSteps, int quickReleaseSteps)
    {
        var quickDown = (ushort)((quickPressSteps & RtValueMask) | (rapidTrigger ? RtFlagActive : 0));
        // Integer division, so a trailing partial record cannot be addressed. A slot listed twice
        // is simply written twice with the same values.
        var slotCount = area.Length / recordBytes;
        foreach (var slot in slots)
        {
            if (slot < 0 || slot >= slotCount) continue;
            var record = area.Slice(slot * recordBytes, recordBytes);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(DownOffset), (ushort)pressSteps);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(UpOffset), (ushort)releaseSteps);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(QuickDownOffset), quickDown);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(QuickUpOffset), (ushort)quickReleaseSteps);
        }
    }

    /// <summary>All-slot decode for diagnostics.</summary>
    public static Dictionary<int, (int Press, int Release, bool RapidTrigger, int QuickPress, int QuickRelease)>
        ReadAllSlots(ReadOnlySpan<byte> area, int recordBytes)
    {
        var slotCount = area.Length / recordBytes;
        // Keys run from 0 to slotCount - 1, one per whole record.
        var result = new Dictionary<int, (int Press, int Release, bool RapidTrigger, int QuickPress, int QuickRelease)>(slotCount);
        for (int slot = 0; slot < slotCount; slot++)
            result[slot] = ReadSlot(area, recordBytes, slot);
        return result;
    }

    /// <summary>
    /// Compact majority-vote derivation.
    /// Per-slot scalar fields are majority-voted across all slots; RTEnable is
    /// tie-FALSE.
    /// </summary>
    public static (int Press, int Release, bool RapidTrigger, int QuickPress, int QuickRelease)
        ReduceMajority(ReadOnlySpan<byte> area, int recordBytes)
    {
        // Each of the four scalar fields gets its own vote table, mapping value to the number of
        // slots holding it.
        var slotCount = area.Length / recordBytes;
        var downVotes = new Dictionary<int, int>();
        var upVotes = new Dictionary<int, int>();
        var sensitivityVotes = new Dictionary<int, int>();
        var quickUpVotes = new Dictionary<int, int>();
        int rtTrue = 0;
        for (int slot = 0; slot < slotCount; slot++)
        {
            var (down, up, rtEnable, sensitivity, quickUp) = ReadSlot(area, recordBytes, slot);
            Vote(downVotes, down);
            Vote(upVotes, up);
            Vote(sensitivityVotes, sensitivity);
            Vote(quickUpVotes, quickUp);
            if (rtEnable) rtTrue++;
        }
        // RapidTrigger needs a strict majority; for example, 2 of 4 slots on gives 4 > 4, which is
        // false. An empty area yields zeros and false.
        return (Winner(downVotes), Winner(upVotes), rtTrue * 2 > slotCount,
                Winner(sensitivityVotes), Winner(quickUpVotes));
    }

    internal static void Vote(Dictionary<int, int> votes, int value)
    {
        // When the value is missing, TryGetValue leaves count at 0, so the first vote stores 1.
        votes.TryGetValue(value, out var count);
        votes[value] = count + 1;
    }

    internal static int Winner(Dictionary<int, int> votes)
    {
        // Starting bestCount at -1 makes the first entry win at once, and an empty table returns
        // 0.
        int best = 0, bestCount = -1;
        // The strict > keeps whichever tied value is enumerated first.
        foreach (var (value, count) in votes)
            if (count > bestCount) { best = value; bestCount = count; }
        return best;
    }
}
