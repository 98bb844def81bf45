using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Infrastructure.Interfaces;

// Per-device service for keyboard extended-key slot assignments.

public enum ExtendedKeysReadStatus
{
    Failed,
    Unsupported,
    Read,
}

/// <summary>
/// Entries is expected only when Status is Read; otherwise it may be null.
/// </summary>
public sealed record ExtendedKeysReadResult(
    ExtendedKeysReadStatus Status,
    IReadOnlyList<ExtendedKeyEntry>? Entries);

public enum ExtendedKeysWriteResult
{
    Verified,
    Rejected,
}

public interface IKeyboardExtendedKeysService
{
    Task<ExtendedKeysReadResult> ReadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// A null result means neither Verified nor Rejected could be decided.
    /// </summary>
    Task<ExtendedKeysWriteResult?> WriteAsync(
        IReadOnlyList<ExtendedKeyEntry> desired,
        CancellationToken cancellationToken = default);
}
