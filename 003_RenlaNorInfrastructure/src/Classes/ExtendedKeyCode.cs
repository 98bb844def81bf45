namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// An output key of an extended key: the same type byte and two codes as a matrix record.
/// </summary>
public readonly record struct ExtendedKeyCode(byte TypeByte, byte Code1, byte Code2)
{
    public static ExtendedKeyCode None => default;

    public bool IsNone => TypeByte == 0 && Code1 == 0 && Code2 == 0;

    public static ExtendedKeyCode FromMatrixRecord(KeyMatrixRecord record) =>
        new(record.Type, record.CodeLow, record.CodeHigh);

    public KeyMatrixRecord ToMatrixRecord() => new(TypeByte, Code1, Code2);

    public override string ToString() => $"{TypeByte:X2}:{Code1:X2}:{Code2:X2}";
}
