using CommunityToolkit.Mvvm.ComponentModel;

namespace RenlaNor.App.Services;

public sealed partial class SessionService : ObservableObject, IDisposable
{
    [ObservableProperty] private bool _isGuest;

    // Marshals timer callbacks onto the owning thread. Defaults to the Avalonia UI thread; injectable for tests.
    private readonly Action<Action> _dispatch;

    private System.Timers.Timer? _activeTimer;
    private System.Timers.Timer? _warningTimer;
    private bool _isInTray;
    private bool _timerExpired;
    private bool _expiryWarningDue;
    private readonly Lock _warningGate = new();

    public Guid SessionId { get; private set; }
    public UserSession? CurrentSession { get; private set; }

    // Raised through the dispatcher when the active timer elapses while the app is in the tray, or when
    // the app goes to the tray after the timer has elapsed or with all devices disconnected.
    public event Action? SessionExpired;

    // Raised through the dispatcher AppSettings.SessionExpiryWarningMinutes before the session expires,
    // so the UI can warn in advance.
    public event Action? SessionExpiringSoon;

    // True once the expiry warning has elapsed, until acknowledged or the warning timer is stopped.
    // Guarded by _warningGate because the warning timer's callback writes it on a thread-pool thread.
    public bool ExpiryWarningDue { get { using var gate = _warningGate.EnterScope(); return _expiryWarningDue; } }

    public void AcknowledgeExpiryWarning() { using var gate = _warningGate.EnterScope(); _expiryWarningDue = false; }

    /// <summary>
    /// With no dispatch supplied, timer events are posted to the Avalonia UI thread.
    /// </summary>
    public SessionService(Action<Action>? dispatch = null)
    {
        _dispatch = dispatch ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
    }

    public bool IsInTray { get => _isInTray; set => _isInTray = value; }

    /// <summary>
    /// Expiry is deferred while in the foreground; going to the tray after the timer ran out, or
    /// with every device disconnected, raises it here.
    /// </summary>
    public void GoToTray(bool allDevicesDisconnected = false)
    {
        _isInTray = true;
        if (_timerExpired || allDevicesDisconnected)
            _dispatch(() => SessionExpired?.Invoke());
    }

    public void StartSession()
    {
        SessionId = Guid.NewGuid();
        CurrentSession = new UserSession(SessionId);
        // Both timers measure from the same instant so the warning always precedes expiry by the
        // configured lead.
        IsGuest = true;
        var now = DateTime.UtcNow;
        StartActiveTimer(now);
        StartWarningTimer(now);
    }

    // Resumes an existing session id rather than creating a new one. When startedAt is supplied the
    // active-time and warning timers are restarted with the remaining budget; when omitted only the
    // guest state and CurrentSession are restored, leaving the caller to manage any timing itself.
    public void RestoreSession(Guid sessionId, IEnumerable<Models.DeviceRecord>? devices = null,
        DateTime? startedAt = null)
    {
        SessionId = sessionId;
        CurrentSession = devices != null ? new UserSession(sessionId, devices) : new UserSession(sessionId);
        IsGuest = true;
        if (startedAt != null)
        {
            StartActiveTimer(startedAt.Value);
            StartWarningTimer(startedAt.Value);
        }
    }

    public void EndSession()
    {
        // This also stops the warning timer and clears the expired and warning-due flags.
        StopActiveTimer();
        CurrentSession = null;
        SessionId = Guid.Empty;
        IsGuest = false;
    }

    private void StartActiveTimer(DateTime startedAt)
    {
        StopActiveTimer();
        // Budget left from startedAt; for example an 8 hour session restored 7.5 hours in leaves
        // 30 minutes. Zero or less expires at once.
        var remaining = TimeSpan.FromHours(AppSettings.SessionTimeHours) - (DateTime.UtcNow - startedAt);
        if (remaining <= TimeSpan.Zero)
        {
            // Expired immediately; the event fires now only if already in the tray, otherwise on
            // the next GoToTray.
            _timerExpired = true;
            CheckAndExpire();
            return;
        }
        // One-shot: the session expires once and is not rearmed.
        _activeTimer = new System.Timers.Timer(remaining.TotalMilliseconds) { AutoReset = false };
        _activeTimer.Elapsed += OnActiveTimerElapsed;
        _activeTimer.Start();
    }

    private void StopActiveTimer()
    {
        if (_activeTimer != null)
        {
            _activeTimer.Stop();
            _activeTimer.Elapsed -= OnActiveTimerElapsed;
            _activeTimer.Dispose();
            _activeTimer = null;
        }
        _timerExpired = false;
        StopWarningTimer();
    }

    // Schedules the "session ending soon" warning to fire SessionExpiryWarningMinutes before expiry,
    // measured from the same start the active timer uses. A warning lead time equal to or longer than
    // the session length disables the warning (logged), and a due time already in the past raises the
    // warning straight away.
    private void StartWarningTimer(DateTime startedAt)
    {
        StopWarningTimer();
        var sessionTime = TimeSpan.FromHours(AppSettings.SessionTimeHours);
        var warningLead = TimeSpan.FromMinutes(AppSettings.SessionExpiryWarningMinutes);
        if (warningLead >= sessionTime)
        {
            System.Diagnostics.Trace.WriteLine(
                $"Session expiry warning disabled: SessionExpiryWarningMinutes ({AppSettings.SessionExpiryWarningMinutes}) " +
                $"is not shorter than SessionTimeHours ({AppSettings.SessionTimeHours}).");
            return;
        }
        // For example 8 hours with a 10 minute lead, started 7 hours ago, leaves 50 minutes until
        // the warning.
        var remaining = sessionTime - warningLead - (DateTime.UtcNow - startedAt);
        // Already past the warning point, as when restoring a late session, so the warning is
        // raised immediately instead of being scheduled.
        if (remaining <= TimeSpan.Zero) { RaiseExpiryWarning(); return; }
        // Created under the gate so the elapsed handler's sender check sees either no timer or
        // this one.
        using var gate = _warningGate.EnterScope();
        _warningTimer = new System.Timers.Timer(remaining.TotalMilliseconds) { AutoReset = false };
        _warningTimer.Elapsed += OnWarningTimerElapsed;
        _warningTimer.Start();
    }

    private void StopWarningTimer()
    {
        using var gate = _warningGate.EnterScope();
        if (_warningTimer != null)
        {
            _warningTimer.Stop();
            _warningTimer.Elapsed -= OnWarningTimerElapsed;
            _warningTimer.Dispose();
            _warningTimer = null;
        }
        _expiryWarningDue = false;
    }

    private void OnWarningTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        using (var gate = _warningGate.EnterScope())
        {
            // A callback from a timer already stopped or replaced can still run; ignoring it keeps
            // a stale warning from setting the flag.
            if (!ReferenceEquals(sender, _warningTimer)) return;
            _expiryWarningDue = true;
        }
        // Raised outside the gate so handlers never run while the lock is held.
        _dispatch(() => SessionExpiringSoon?.Invoke());
    }

    private void RaiseExpiryWarning()
    {
        using (var gate = _warningGate.EnterScope()) _expiryWarningDue = true;
        _dispatch(() => SessionExpiringSoon?.Invoke());
    }

    private void OnActiveTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        _timerExpired = true;
        CheckAndExpire();
    }

    private void CheckAndExpire()
    {
        // Expiry is raised only when the app is in the tray and the timer has run out; both orders
        // of these events end here or in GoToTray.
        if (!_isInTray) return; // in foreground — expiry event will fire in GoToTray
        if (!_timerExpired) return; // timer not yet elapsed
        _dispatch(() => SessionExpired?.Invoke());
    }

    public void Dispose()
    {
        _activeTimer?.Stop();
        _activeTimer?.Dispose();
        _activeTimer = null;
        StopWarningTimer();
    }
}
