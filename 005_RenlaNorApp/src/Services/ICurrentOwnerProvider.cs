namespace RenlaNor.App.Services;

/// <summary>
/// Computes the owner of the signed-in session.
/// </summary>
public interface ICurrentOwnerProvider
{
    /// <summary>
    /// The owner of the active session, or <c>null</c> when no session is
    /// signed in.
    /// </summary>
    SettingsOwner? GetCurrent();
}
