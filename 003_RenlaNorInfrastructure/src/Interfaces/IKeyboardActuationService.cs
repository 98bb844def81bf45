/*
 * Reads the keyboard's actuation state, which may be null, and writes actuation values either in
 * one call or to a chosen collection of key slots.
 */
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Infrastructure.Interfaces;

public interface IKeyboardActuationService
{
    Task<KeyboardActuationState?> ReadAsync(CancellationToken cancellationToken = default);

    Task<bool> WriteAsync(KeyboardActuationValues values, CancellationToken cancellationToken = default);

    /// <summary>
    /// The same values go to every slot listed in the collection.
    /// </summary>
    Task<bool> WriteKeysAsync(
        IReadOnlyCollection<int> slots,
        KeyboardActuationValues values,
        CancellationToken cancellationToken = default);
}
