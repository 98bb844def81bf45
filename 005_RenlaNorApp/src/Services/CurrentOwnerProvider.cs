using System.Globalization;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
///     Resolves which owner settings changes should sync under, from the current app state alone. <see cref="UserProfile" />
///     and <see cref="SessionService" /> are live singletons the UI already reads, so this holds no state of its own and
///     answers through them rather than caching an identity that could go stale across a login/logout.
/// </summary>
public sealed class CurrentOwnerProvider : ICurrentOwnerProvider
{
    private readonly SessionService _session;
    private readonly UserProfile _userProfile;

    public CurrentOwnerProvider(SessionService session, UserProfile userProfile)
    {
        _session = session;
        _userProfile = userProfile;
    }

    public SettingsOwner? GetCurrent()
    {
        // A signed-in customer wins over a guest session when both are present.
        if (_userProfile.CustomerId > 0)
        {
            // Invariant culture keeps the owner key independent of the user's locale.
            return new SettingsOwner("user", _userProfile.CustomerId.ToString(CultureInfo.InvariantCulture));
        }

        if (_session.IsGuest && _session.SessionId != Guid.Empty)
        {
            return new SettingsOwner("guest", _session.SessionId.ToString("D"));
        }

        // Null when there is neither a customer nor a live guest session.
        return null;
    }
}
