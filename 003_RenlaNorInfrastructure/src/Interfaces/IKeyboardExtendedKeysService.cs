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
/// State is expected only when Status is Read; otherwise it is null.
/// </summary>
public sealed record ExtendedKeysReadResult(
    ExtendedKeysReadStatus Status,
    ExtendedKeysState? State)
{
    public static ExtendedKeysReadResult Failed { get; } = new(ExtendedKeysReadStatus.Failed, null);

    public static ExtendedKeysReadResult Unsupported { get; } = new(ExtendedKeysReadStatus.Unsupported, null);

    public static ExtendedKeysReadResult Read(ExtendedKeysState state) => new(ExtendedKeysReadStatus.Read, state);
}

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
