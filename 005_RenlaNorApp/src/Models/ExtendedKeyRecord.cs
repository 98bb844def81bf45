using System.Collections.Generic;

namespace RenlaNor.App.Models;

/// <summary>
/// One extended key mapping entry of the keyboard: its mode, the one or two
/// slots it addresses, the SOCD priority, the hold threshold (ms) and the
/// hold/tap key codes.
/// </summary>
public sealed record ExtendedKeyRecord(
    int Mode,
    int Slot1,
    int Slot2,
    int Priority,
    int TimeMs,
    ExtendedKeyCodeRecord HoldKey,
    ExtendedKeyCodeRecord TapKey)
{
    /// <summary>A record whose <see cref="Slot2"/> is unused.</summary>
    public const int NoSlot = -1;

    /// <summary>On-wire size of a Rapid Snap record.</summary>
    public const int RapidSnapRecordBytes = 8;

    /// <summary>On-wire size of a SOCD record.</summary>
    public const int SocdRecordBytes = 8;

    /// <summary>On-wire size of a Mod-Tap record.</summary>
    public const int ModTapRecordBytes = 8;

    /// <summary>On-wire size of a Toggle record.</summary>
    public const int ToggleRecordBytes = 6;

    /// <summary>
    /// Sorting by mode follows these numbers, so a sorted set lists Mod-Tap, then Toggle, then
    /// SOCD, then Rapid Snap.
    /// </summary>
    private const int ModTapMode = 129;
    private const int ToggleMode = 130;
    private const int SocdMode = 131;
    private const int RapidSnapMode = 132;

    /// <summary>
    /// A priority of 2 makes Slot1 win and 3 makes Slot2 win. Any other value gives SocdWinningSlot
    /// no winner.
    /// </summary>
    private const int PrioritySlot1 = 2;
    private const int PrioritySlot2 = 3;

    /// <summary>Shorthand constructor for a SOCD record. Slots are normalised ascending (slot1 &lt; slot2).</summary>
    public static ExtendedKeyRecord Socd(int slotA, int slotB, int priority) =>
        new ExtendedKeyRecord(SocdMode, slotA, slotB, priority, TimeMs: 0, ExtendedKeyCodeRecord.None, ExtendedKeyCodeRecord.None).Normalized();

    /// <summary>Shorthand constructor for a Rapid Snap record.</summary>
    public static ExtendedKeyRecord RapidSnap(int slotA, int slotB) =>
        new ExtendedKeyRecord(RapidSnapMode, slotA, slotB, Priority: 0, TimeMs: 0, ExtendedKeyCodeRecord.None, ExtendedKeyCodeRecord.None).Normalized();

    /// <summary>
    /// Shorthand constructor for a Mod-Tap record (threshold in ms).
    /// Mod-Tap has no pair: slot2 = <see cref="NoSlot"/>.
    /// </summary>
    public static ExtendedKeyRecord ModTap(int slot, int timeMs, ExtendedKeyCodeRecord hold, ExtendedKeyCodeRecord tap) =>
        new ExtendedKeyRecord(ModTapMode, slot, NoSlot, Priority: 0, timeMs, hold, tap);

    /// <summary>
    /// Shorthand constructor for a Toggle record; the output key is carried as the hold key.
    /// Toggle has no pair: slot2 = <see cref="NoSlot"/>.
    /// </summary>
    public static ExtendedKeyRecord Toggle(int slot, int timeMs, ExtendedKeyCodeRecord output) =>
        new ExtendedKeyRecord(ToggleMode, slot, NoSlot, Priority: 0, timeMs, output, ExtendedKeyCodeRecord.None);

    /// <summary>Whether two active slots belong to this record.</summary>
    public bool IsPair =>
        ExtendedKeyMode.IsPair(Mode);

    /// <summary>Whether <paramref name="slot"/> is either slot of this record.</summary>
    public bool ContainsSlot(int slot) =>
        Slot1 == slot || Slot2 != NoSlot && Slot2 == slot;

    /// <summary>
    /// The other slot of a pair record, or <see cref="NoSlot"/> when
    /// <paramref name="slot"/> is not one of this record's slots or the record is
    /// not a pair record.
    /// </summary>
    public int PartnerOf(int slot)
    {
        if (!IsPair)
        {
            return NoSlot;
        }

        // A slot that belongs to neither side of the pair has no partner.
        return slot == Slot1 ? Slot2 : slot == Slot2 ? Slot1 : NoSlot;
    }

    /// <summary>
    /// This record with Slot1 &lt; Slot2. SOCD priority is swapped in step so the
    /// same physical key keeps winning.
    /// </summary>
    public ExtendedKeyRecord Normalized()
    {
        // Non-pair records, records without a second slot, and records already ascending (or with
        // equal slots) come back unchanged.
        if (!IsPair || Slot2 == NoSlot || Slot2 >= Slot1)
        {
            return this;
        }

        // Only an absolute SOCD priority names a slot, so it swaps along with the slots. For
        // example, Slot1=7, Slot2=4, Priority=2 becomes Slot1=4, Slot2=7, Priority=3, and key 7
        // still wins. Any other priority value stays as it is.
        int priority = Mode == SocdMode && SocdPriority.IsAbsolute(Priority)
            ? (Priority == PrioritySlot1 ? PrioritySlot2 : PrioritySlot1)
            : Priority;
        return this with
        {
            Slot1 = Slot2,
            Slot2 = Slot1,
            Priority = priority,
        };
    }

    /// <summary>The slot this SOCD record lets win, or <see cref="NoSlot"/> when there is none.</summary>
    public int SocdWinningSlot =>
        Mode == SocdMode
            ? (Priority == PrioritySlot1 ? Slot1 : Priority == PrioritySlot2 ? Slot2 : NoSlot)
            : NoSlot;

    /// <summary>
    /// Normalises a record collection and sorts it by mode, then Slot1,
    /// then Slot2.
    /// </summary>
    public static List<ExtendedKeyRecord> NormalizeSet(IEnumerable<ExtendedKeyRecord> records)
    {
        // This builds a new list, so the caller's collection is neither reordered nor changed.
        List<ExtendedKeyRecord> normalized = [];
        foreach (ExtendedKeyRecord record in records)
        {
            normalized.Add(record.Normalized());
        }

        // List.Sort is not stable, so records that tie on mode and both slots may come out in any
        // order. Duplicates are kept.
        normalized.Sort((a, b) =>
        {
            int byMode = a.Mode.CompareTo(b.Mode);
            return byMode != 0 ? byMode : a.Slot1 != b.Slot1 ? a.Slot1.CompareTo(b.Slot1) : a.Slot2.CompareTo(b.Slot2);
        });

        return normalized;
    }
}

/// <summary>
/// One key code of a Mod-Tap or Toggle record: a type byte plus two code values.
/// </summary>
public sealed record ExtendedKeyCodeRecord(int TypeByte, int Code1, int Code2)
{
    /// <summary>The empty key code.</summary>
    public static readonly ExtendedKeyCodeRecord None = new(0, 0, 0);

    /// <summary>No key/modifiers &mdash; the "open" entry.</summary>
    public bool IsNone => TypeByte == 0 && Code1 == 0 && Code2 == 0;
}
