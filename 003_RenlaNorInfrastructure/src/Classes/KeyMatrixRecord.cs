namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One 3-byte key matrix slot: a type byte and two code bytes. For a keyboard key (type 0x10)
/// CodeLow carries the modifier mask and CodeHigh the HID usage.
/// </summary>
public readonly record struct KeyMatrixRecord(byte Type, byte CodeLow, byte CodeHigh)
{
    /// <summary>Type byte of a keyboard key record.</summary>
    public const byte KeyboardType = 0x10;

    /// <summary>Type byte of the Fn layer key.</summary>
    public const byte FnType = 0x70;

    /// <summary>An all-zero slot, which holds no key.</summary>
    public bool IsZero => Type == 0 && CodeLow == 0 && CodeHigh == 0;

    public bool IsFn => Type == FnType;

    public override string ToString() => $"{Type:X2}:{CodeLow:X2}:{CodeHigh:X2}";
}
