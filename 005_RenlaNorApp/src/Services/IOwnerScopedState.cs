namespace RenlaNor.App.Services;

/// <summary>
/// Marker for singleton services that hold session / user-scoped state
/// which must reload when a different human signs in.
///
/// Implementations should:
/// <list type="bullet">
/// <item>Clear in-memory caches and re-attach to the new owner's data.</item>
/// <item>Be safe to call multiple times in a row.</item>
/// </list>
/// </summary>
public interface IOwnerScopedState
{
    /// <summary>Drop caches and re-attach to the new owner's data.</summary>
    void ReloadOwnerScopedState();

    /// <summary>Clear all owner-scoped state.</summary>
    void ClearOwnerScopedState();

    /// <summary>
    /// Post a notification attributed to the active owner.
    /// </summary>
    void AddNotification(string title, string subtitle);
}
