namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One record of the advanced-key area: its type, where it starts, its bytes and the matrix
/// slots that point at it.
/// </summary>
public record AdvancedKeyRecord(byte Type, int Offset, byte[] Bytes, IReadOnlyList<int> Slots)
{
    public int Length => Bytes.Length;
}
