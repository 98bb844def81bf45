namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// What a board's extended keys hold: the managed entries, how many records of the smallest
/// size the area could hold, slots owned by records this build does not manage, the area size
/// and free bytes, and whether an unreadable area was reset during the read.
/// </summary>
public record ExtendedKeysState(
    IReadOnlyList<ExtendedKeyEntry> Entries,
    int MaxRecords,
    IReadOnlyList<int> BlockedSlots,
    int AreaBytes,
    int FreeBytes,
    bool Repaired);
