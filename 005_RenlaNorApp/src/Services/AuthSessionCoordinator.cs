using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
///     Owns the authentication session lifecycle: signing in, signing up, restoring a remembered
///     session, and the three distinct ways a session can end. It holds no reference to any view or
///     navigation host.
/// </summary>
public sealed class AuthSessionCoordinator
{
    private readonly IAuthApiService _authApi;
    private readonly ApiHttpClient _apiHttp;
    private readonly SessionService _session;
    private readonly LocalStorageService _localStorage;
    private readonly UserProfile _userProfile;
    private readonly ISettingsSyncService _settingsSync;
    private readonly IOwnerScopedState _ownerScopedState;
    private readonly IProfileSession _profileSession;
    private readonly IDeviceDetailsExit _deviceDetailsExit;
    private readonly ILogger<AuthSessionCoordinator> _logger;

    public AuthSessionCoordinator(
        IAuthApiService authApi,
        ApiHttpClient apiHttp,
        SessionService session,
        LocalStorageService localStorage,
        UserProfile userProfile,
        ISettingsSyncService settingsSync,
        IOwnerScopedState ownerScopedState,
        IProfileSession profileSession,
        IDeviceDetailsExit deviceDetailsExit,
        ILogger<AuthSessionCoordinator> logger)
    {
        _authApi = authApi;
        _apiHttp = apiHttp;
        _session = session;
        _localStorage = localStorage;
        _userProfile = userProfile;
        _settingsSync = settingsSync;
        _ownerScopedState = ownerScopedState;
        _profileSession = profileSession;
        _deviceDetailsExit = deviceDetailsExit;
        _logger = logger;
    }

    /// <summary>Forwarded from <see cref="ApiHttpClient" /> so the shell can react to a rejected token.</summary>
    public event Action<string>? TokenRejected
    {
        // Handlers attach straight to the client's event, so removing one here also removes it
        // there. The coordinator keeps no handler list of its own.
        add => _apiHttp.TokenRejected += value;
        remove => _apiHttp.TokenRejected -= value;
    }

    /// <summary>
    ///     Forwarded from <see cref="ISettingsSyncService" /> so the shell can re-evaluate its settings after a sync
    ///     pull lands.
    /// </summary>
    public event Action? PullCompletedWithChanges
    {
        add => _settingsSync.PullCompletedWithChanges += value;
        remove => _settingsSync.PullCompletedWithChanges -= value;
    }

    /// <summary>
    ///     Resets the token-rejection latch, loads the restored customer's stored state, then reloads the profile and
    ///     pulls, as a sign-in does.
    /// </summary>
    public void ResumeRestoredSession()
    {
        // Reset before the profile reload so that reload's requests run under a fresh latch for
        // the restored token.
        _apiHttp.ResetTokenRejectionLatch();
        _ownerScopedState.ReloadOwnerScopedState();
        _ = FinishSignInAsync();
    }

    /// <summary>
    ///     Settles both the guest session and the signed-in identity for a freshly signed-in customer: ends the guest and
    ///     clears its storage, stamps the remember-me decision, and reloads per-owner state. Pair with
    ///     <see cref="FinishSignInAsync" /> once the caller has navigated to its loading screen.
    /// </summary>
    public async Task CompleteSignInStateAsync(bool rememberMe)
    {
        // Order matters: the guest session ends and its storage clear is awaited before any
        // saved-auth write is queued.
        _apiHttp.ResetTokenRejectionLatch();
        _session.EndSession();
        await _localStorage.RunOnStorageAsync(_localStorage.ClearSession);

        if (rememberMe)
        {
            PersistAuthIfTokenPresent();
        }
        else
        {
            // Without remember-me, any auth saved by an earlier sign-in is removed, so it is not
            // restored on the next launch.
            EnqueueStorageWrite(_localStorage.ClearSavedAuth);
        }

        // Runs last, after the guest has ended, so per-owner state reloads for the signed-in
        // customer.
        _ownerScopedState.ReloadOwnerScopedState();
    }

    /// <summary>
    ///     Runs the two network steps of a sign-in whose state <see cref="CompleteSignInStateAsync" /> has already
    ///     settled: the profile read, then the settings sync for the signed-in customer.
    /// </summary>
    public async Task FinishSignInAsync()
    {
        // Awaited in sequence, so the customer id passed to the sync is read only after the
        // profile load has finished.
        await _profileSession.LoadFromServerAsync();
        await _settingsSync.OnSignedInAsync(_userProfile.CustomerId);
    }

    /// <summary>
    ///     Registers the account, then signs it straight in so the user lands on a ready session. The two calls keep
    ///     their own outcomes: a registration failure is returned as a failed <see cref="RegistrationResult" />, while a
    ///     sign-in failure after a successful registration still returns <see cref="RegistrationResult.Success" />,
    ///     because the account exists.
    /// </summary>
    public async Task<RegistrationResult> RegisterAsync(
        string email, string password, string nickname, bool agreeTerms, bool agreeNewsletter)
    {
        var result = await _authApi.RegisterAsync(email, password, nickname, agreeTerms, agreeNewsletter);
        if (!result.Success)
        {
            // Nickname errors go to the field; the first non-nickname message becomes the toast,
            // falling back to the generic localized description.
            var fields = ApiErrorMessages.ResolveAll(result).ToList();
            var generic = fields
                              .Where(r => r.Field != AuthField.Nickname)
                              .Select(r => r.Message)
                              .FirstOrDefault() ??
                          ApiErrorMessages.Describe(result, "Auth_Error_RegistrationFailed");

            return new RegistrationResult(
                Succeeded: false,
                NicknameError: fields.Any(r => r.Field == AuthField.Nickname) ? result : null,
                ToastText: generic);
        }

        // A success with no data leaves the profile as it was; the login leg below can still fill
        // it.
        if (result.Data != null)
        {
            _userProfile.CustomerId = result.Data.CustomerId;
            _userProfile.Email = result.Data.Email;
            _userProfile.DisplayName = result.Data.Nickname;
        }

        var login = await _authApi.LoginAsync(email, password);
        if (login.Success)
        {
            _apiHttp.ResetTokenRejectionLatch();
            _userProfile.SessionToken = login.Token ?? string.Empty;
            // When the server sends no lifetime, the token is treated as valid for 30 days from
            // now.
            _userProfile.SessionTokenExpiresAt =
                DateTime.UtcNow.AddDays(login.TokenExpiresInDays ?? 30);

            if (login.Data != null)
            {
                // Login data overrides what registration returned.
                _userProfile.CustomerId = login.Data.CustomerId;
                _userProfile.Email = login.Data.Email;
                _userProfile.DisplayName = login.Data.Nickname;
            }

            // Registration always persists auth when a token is present; there is no remember-me
            // choice on this path.
            PersistAuthIfTokenPresent();
        }

        // The account is live whether or not the sign-in leg worked, so the guest's work is carried over either way.
        var priorSessionId = _session.SessionId;
        var customerId = _userProfile.CustomerId;
        // Migration needs both a real customer id and a guest session. A failed sign-in that left
        // no customer id skips it.
        if (customerId > 0 && priorSessionId != Guid.Empty)
        {
            // Storage is migrated before the sync is told of the upgrade, and both are awaited.
            await _localStorage.MigrateGuestToUserAsync(priorSessionId, customerId);
            await _settingsSync.OnGuestUpgradedAsync(customerId);
        }

        _session.EndSession();
        await _localStorage.RunOnStorageAsync(_localStorage.ClearSession);
        _ownerScopedState.ReloadOwnerScopedState();

        return RegistrationResult.Success;
    }

    /// <summary>
    ///     The signed-in half of <see cref="RegisterAsync" />: reads the account profile once the login leg has
    ///     succeeded.
    /// </summary>
    public Task FinishRegistrationAsync() => _profileSession.LoadFromServerAsync();
    
    /// <summary>
    ///     Ends the session on the server by revoking the access token at the API.
    ///     Local authentication state is cleared regardless of the server result: the user's intent is
    ///     to sign out, and a transport failure shouldn't trap them in a signed-in UI.
    /// </summary>
    public async Task LogoutAsync()
    {
        var sessionToken = _userProfile.SessionToken;
        // With no token there is nothing to revoke; the local clear below still runs.
        if (!string.IsNullOrEmpty(sessionToken))
        {
            try
            {
                await _authApi.LogoutAsync(sessionToken);
            }
            catch
            {
                // Transport error: the token may already be unusable or expired; either way we're leaving
                // the session, and the local clear below still happens.
            }
        }

        ClearSignedInState();
    }

    /// <summary>Whether the rejected token is the one this coordinator's state is built on.</summary>
    public bool IsCurrentToken(string rejectedToken) => rejectedToken == _userProfile.SessionToken;

    /// <summary>
    ///     Signs the customer out locally, optionally adding a session-expired notification. Does nothing when there
    ///     is no token and the welcome screen is already showing.
    /// </summary>
    public SignOutOutcome SignOut(bool notifySessionExpired, bool onWelcomeScreen)
    {
        if (string.IsNullOrEmpty(_userProfile.SessionToken) && onWelcomeScreen)
        {
            return SignOutOutcome.Nothing;
        }

        ClearSignedInState();

        if (notifySessionExpired)
        {
            _ownerScopedState.AddNotification(
                LocalizationManager.GetString("Session_ExpiredTitle"),
                LocalizationManager.GetString("Session_ExpiredToast"));
        }

        return SignOutOutcome.SignedOut;
    }

    /// <summary>
    ///     The guest expiry timer fired. With a signed-in token only the guest session ends; without one the guest's
    ///     data is cleared and the caller returns to the sign-up screen.
    /// </summary>
    public GuestExpiryOutcome HandleGuestSessionExpired()
    {
        // A signed-in customer keeps their saved auth; only the leftover guest session and its
        // storage are dropped.
        if (!string.IsNullOrEmpty(_userProfile.SessionToken))
        {
            _session.EndSession();
            EnqueueStorageWrite(_localStorage.ClearSession);
            return GuestExpiryOutcome.StayWhereYouAre;
        }

        // No token to resume on — the guest's data is gone, so return to the sign-up screen.
        EnqueueStorageWrite(_localStorage.ClearData);
        _session.EndSession();
        // Owner state is cleared rather than reloaded: with no token and the guest ended, there is
        // no owner to load for.
        _ownerScopedState.ClearOwnerScopedState();
        return GuestExpiryOutcome.ReturnToSignUp;
    }

    /// <summary>Opens a guest session: a fresh session identity with storage initialized behind it.</summary>
    public void StartGuestSession()
    {
        _session.StartSession();

        // Captured now so the queued write initializes the session that was just started, even if
        // the session changes before the write runs.
        var sessionId = _session.SessionId;
        EnqueueStorageWrite(() => _localStorage.InitializeSession(sessionId));
    }

    private void ClearSignedInState()
    {
        // Leaves the guest session untouched; only signed-in state and saved auth are removed.
        _deviceDetailsExit.ClearDeviceForExit();
        _profileSession.ClearLocalState();
        EnqueueStorageWrite(_localStorage.ClearSavedAuth);
        _ownerScopedState.ClearOwnerScopedState();
    }

    private void PersistAuthIfTokenPresent()
    {
        if (string.IsNullOrEmpty(_userProfile.SessionToken) || _userProfile.SessionTokenExpiresAt == null)
        {
            return;
        }

        // Snapshot into locals so the queued write saves the profile as it is now, not as it is
        // when the storage lane gets to it.
        var customerId = _userProfile.CustomerId;
        var email = _userProfile.Email;
        var nickname = _userProfile.DisplayName;
        var token = _userProfile.SessionToken;
        var expiresAt = _userProfile.SessionTokenExpiresAt.Value;
        EnqueueStorageWrite(() => _localStorage.SaveAuth(customerId, email, nickname, token, expiresAt));
    }

    /// <summary>
    ///     Runs a storage write on the storage lane without blocking the caller, observing the task so a fault is logged
    ///     rather than silently dropped.
    /// </summary>
    private void EnqueueStorageWrite(Action write)
    {
        // Fire-and-forget: only faults reach the continuation, which logs them on the thread pool.
        _localStorage.RunOnStorageAsync(write)
                     .ContinueWith(
                         t => _logger.LogError(t.Exception, "Queued storage write failed."),
                         CancellationToken.None,
                         TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                         TaskScheduler.Default);
    }
}
