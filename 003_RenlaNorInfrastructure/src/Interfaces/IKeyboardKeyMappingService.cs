/*
 * Key-mapping access by matrix slot: writes one slot's type and two codes, and scans slots up to
 * maxSlot, 128 by default, for defaults, user overrides or full records.
 */
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Infrastructure.Interfaces;

public interface IKeyboardKeyMappingService
{
    Task<bool> SetKeyMappingAsync(
        byte matrixIndex,
        byte type,
        byte code1,
        byte code2,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The return type allows null, which is distinct from an empty dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<byte, byte>?> ProbeDefaultMatrixAsync(
        int maxSlot = 128,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<byte, byte>?> ProbeUserOverridesAsync(
        int maxSlot = 128,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<byte, KeyMatrixRecord>?> ReadKeyMatrixAsync(
        int maxSlot = 128,
        CancellationToken cancellationToken = default);
}
