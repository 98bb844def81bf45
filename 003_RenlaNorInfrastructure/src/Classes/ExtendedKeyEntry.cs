namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One extended key: its mode, its slot (two for SOCD and Rapid Snap, else Slot2 = -1), the SOCD
/// priority, the hold/toggle time and the output keys. A Toggle carries its output as HoldKey.
/// </summary>
public record ExtendedKeyEntry(
    ExtendedKeyMode Mode,
    int Slot1,
    int Slot2,
    int Priority,
    int TimeMs,
    ExtendedKeyCode HoldKey,
    ExtendedKeyCode TapKey)
{
    public const int NoSlot = -1;

    public bool IsPair => Mode is ExtendedKeyMode.Socd or ExtendedKeyMode.RapidSnap;

    public static ExtendedKeyEntry RapidSnap(int slot1, int slot2) =>
        new(ExtendedKeyMode.RapidSnap, slot1, slot2, 0, 0, ExtendedKeyCode.None, ExtendedKeyCode.None);

    public static ExtendedKeyEntry Socd(int slot1, int slot2, int priority) =>
        new(ExtendedKeyMode.Socd, slot1, slot2, priority, 0, ExtendedKeyCode.None, ExtendedKeyCode.None);

    public static ExtendedKeyEntry ModTap(int slot, int timeMs, ExtendedKeyCode hold, ExtendedKeyCode tap) =>
        new(ExtendedKeyMode.ModTap, slot, NoSlot, 0, timeMs, hold, tap);

    public static ExtendedKeyEntry Toggle(int slot, int timeMs, ExtendedKeyCode key) =>
        new(ExtendedKeyMode.Toggle, slot, NoSlot, 0, timeMs, key, ExtendedKeyCode.None);
}
