/*
 * Moves the window from one screen to the next. Start takes the session services from the
 * container, shows a splash and queues ShowFirstScreen on the UI dispatcher; most later moves go
 * through SetStep, which records the step, swaps the single page in PageHost and toggles Home's
 * visibility. Welcome's agreement and nickname steps use a separate overlay slot that hides
 * Welcome instead of replacing it. Session endings (guest expiry, a rejected token, account
 * deletion, log-out) arrive as events and lead back to Welcome.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views;

/// <summary>
/// The window's steps. Each step's view goes into PageHost under the notification layers.
/// Home stays in the tree once made and is only hidden (unloading it stops device I/O); Settings,
/// Information and DeviceDetails are made once; Welcome and Profile are new per visit. Agreement
/// terms and the nickname step lie over a hidden Welcome, which keeps what was typed.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// These stay null! until Start runs, so every handler here relies on Start having been called
    /// first.
    /// </summary>
    private IServiceProvider _services = null!;
    private AuthSessionCoordinator _auth = null!;
    private SessionService _session = null!;
    /// <summary>
    /// ShowWelcomeOverlay and BackToWelcome set the step without going through SetStep, and
    /// OnTokenRejected reads it.
    /// </summary>
    private AppStep _step;
    /// <summary>
    /// This is the one page ShowPage owns in PageHost. Home and the welcome overlay are inserted
    /// beside it and never stored here.
    /// </summary>
    private Control? _page;
    /// <summary>
    /// Kept while Welcome is the page, so overlays can hide it and sign-in and registration can
    /// read its form; ShowHome clears it.
    /// </summary>
    private WelcomeView? _welcome;
    private Control? _welcomeOverlay;
    private HomeView? _home;
    private SettingsView? _settings;
    private InformationView? _information;
    private DeviceDetailsView? _details;

    /// <summary>Shows the splash, hooks the session's endings, then picks the first screen.</summary>
    public void Start(IServiceProvider services)
    {
        _services = services;
        _auth = services.GetRequiredService<AuthSessionCoordinator>();
        _session = services.GetRequiredService<SessionService>();
        // GetService, not GetRequiredService, so the popups get null when no NotificationService
        // is registered.
        NotificationPopupsHost.Service = services.GetService<NotificationService>();
        ShowPage(new SplashView());
        // The handlers are hooked before ShowFirstScreen runs, so they are already in place when a
        // session is resumed or ended there.
        _session.SessionExpired += OnSessionExpired;
        _auth.TokenRejected += OnTokenRejected;
        services.GetRequiredService<ProfileViewModel>().AccountDeleted += OnAccountDeleted;
        // At Background priority, the splash is laid out and drawn before storage is read and the
        // first screen is chosen.
        Dispatcher.UIThread.Post(ShowFirstScreen, DispatcherPriority.Background);
    }

    /// <summary>
    /// An active guest session resumes on Home, as does a remembered sign-in whose token is still
    /// valid; anything else starts at Welcome.
    /// </summary>
    private void ShowFirstScreen()
    {
        var storage = _services.GetRequiredService<LocalStorageService>();
        // A saved sign-in is checked before any guest session. An expired token fails the
        // IsExpired pattern and falls through to the guest checks.
        if (storage.LoadSavedAuth() is { IsExpired: false } saved)
        {
            // The shared UserProfile gets the saved identity and token before the coordinator
            // resumes the session.
            var user = _services.GetRequiredService<UserProfile>();
            user.CustomerId = saved.CustomerId;
            user.Email = saved.Email;
            user.DisplayName = saved.Nickname;
            user.SessionToken = saved.Token;
            user.SessionTokenExpiresAt = saved.TokenExpiresAtUtc;
            _auth.ResumeRestoredSession();
            ShowHome();
            return;
        }

        // This matches only an Active state with a non-null session id; startedAt is taken as it
        // is.
        if (storage.GetSessionState() is (SessionState.Active, { } sessionId, var startedAt))
        {
            // The guest's devices are loaded under the guest owner kind, keyed by the session id
            // string, and then the owner-scoped state is reloaded.
            _session.RestoreSession(sessionId, storage.GetDevices(LocalStorageService.OwnerKindGuest, sessionId.ToString()), startedAt);
            _services.GetRequiredService<IOwnerScopedState>().ReloadOwnerScopedState();
            ShowHome();
            return;
        }

        // A guest session past its length ends as the expiry timer ends one: its data cleared, on to sign-up.
        if (storage.GetSessionState().State == SessionState.Expired)
        {
            OnSessionExpired();
            return;
        }

        ShowWelcome();
    }

    /// <summary>
    /// Removes the previous page and inserts the new one at index 0, below anything added to
    /// PageHost later. A null page only removes the old one.
    /// </summary>
    private void ShowPage(Control? page)
    {
        if (_page is not null)
            PageHost.Children.Remove(_page);
        _page = page;
        if (page is not null)
            PageHost.Children.Insert(0, page);
    }

    /// <summary>
    /// ShowPage never removes Home; SetStep shows Home only on the Home step and hides it on every
    /// other step.
    /// </summary>
    private void SetStep(AppStep step, Control? page)
    {
        _step = step;
        ShowPage(page);
        if (_home is not null)
            _home.IsVisible = step == AppStep.Home;
    }

    // ── Welcome and sign-up ──────────────────────────────────────────────

    private void ShowWelcome(bool signUpTab = false)
    {
        // Any open overlay is closed first, and each visit builds a new WelcomeView over the
        // container's WelcomeViewModel.
        CloseWelcomeOverlay();
        var welcome = new WelcomeView { DataContext = _services.GetRequiredService<WelcomeViewModel>() };
        welcome.AgreementTermsRequested += OnAgreementTermsRequested;
        welcome.GuestContinueRequested += OnGuestContinueRequested;
        welcome.SignInSucceeded += OnSignInSucceeded;
        welcome.SignUpSucceeded += OnSignUpSucceeded;
        _welcome = welcome;
        SetStep(AppStep.Welcome, welcome);
        if (signUpTab)
            welcome.ShowSignUpTab();
    }

    /// <summary>
    /// Sets the step directly and leaves _page as Welcome, so a later ShowPage still removes
    /// Welcome. The overlay is inserted at the bottom, as a page would be.
    /// </summary>
    private void ShowWelcomeOverlay(AppStep step, Control overlay)
    {
        CloseWelcomeOverlay();
        _step = step;
        _welcomeOverlay = overlay;
        if (_welcome is not null)
            _welcome.IsVisible = false;
        PageHost.Children.Insert(0, overlay);
    }

    /// <summary>
    /// With no overlay open, this only makes Welcome visible again.
    /// </summary>
    private void CloseWelcomeOverlay()
    {
        if (_welcomeOverlay is not null)
            PageHost.Children.Remove(_welcomeOverlay);
        _welcomeOverlay = null;
        if (_welcome is not null)
            _welcome.IsVisible = true;
    }

    /// <summary>
    /// Returns from an overlay without rebuilding Welcome, so the form keeps what was typed.
    /// </summary>
    private void BackToWelcome()
    {
        CloseWelcomeOverlay();
        _step = AppStep.Welcome;
    }

    private void OnAgreementTermsRequested(LegalDocument document)
    {
        var terms = new AgreementTermsView();
        terms.BackRequested += BackToWelcome;
        terms.Show(document);
        ShowWelcomeOverlay(AppStep.AgreementTerms, terms);
    }

    private void OnGuestContinueRequested()
    {
        _auth.StartGuestSession();
        ShowHome();
    }

    private async void OnSignInSucceeded()
    {
        // Remember-me is read from the Welcome form while it still exists; with no form it counts
        // as false.
        var rememberMe = (_welcome?.DataContext as WelcomeViewModel)?.RememberMe ?? false;
        await _auth.CompleteSignInStateAsync(rememberMe);
        // The step becomes Home with a splash as the page, and the finally block shows Home
        // whether FinishSignInAsync succeeds or throws.
        SetStep(AppStep.Home, new SplashView());
        try
        {
            await _auth.FinishSignInAsync();
        }
        finally
        {
            ShowHome();
        }
    }

    /// <summary>
    /// The nickname step lies over the hidden Welcome, whose form still holds the email, password
    /// and agreement flags that RegisterAsync reads.
    /// </summary>
    private void OnSignUpSucceeded(IReadOnlyList<string> nicknames)
    {
        var step = new ChooseNicknameView();
        step.SetSuggestions(nicknames);
        step.BackRequested += BackToWelcome;
        step.NicknameChosen += nickname => RegisterAsync(step, nickname);
        ShowWelcomeOverlay(AppStep.ChooseNickname, step);
    }

    private async void RegisterAsync(ChooseNicknameView step, string nickname)
    {
        // If Welcome is gone there is no form to read, and the chosen nickname is dropped.
        if (_welcome?.DataContext is not WelcomeViewModel form)
            return;

        // Confirm stays disabled until the finally block runs, which also covers a failed
        // registration and the early return.
        step.IsBusy = true;
        try
        {
            var result = await _auth.RegisterAsync(form.SignUpEmail.Trim(), form.SignUpPassword, nickname,
                form.AgreeTerms, form.AgreeNewsletter);
            if (!result.Succeeded)
            {
                // A nickname error shows the resolved message for the Nickname field; any other
                // failure shows the toast text on the nickname step.
                step.ShowError(result.NicknameError is { } error
                    ? ApiErrorMessages.ResolveAll(error).First(r => r.Field == AuthField.Nickname).Message
                    : result.ToastText);
                return;
            }

            // Only a successful registration reaches FinishRegistrationAsync and then Home.
            await _auth.FinishRegistrationAsync();
            ShowHome();
        }
        finally
        {
            step.IsBusy = false;
        }
    }

    // ── Home and the pages it opens ──────────────────────────────────────

    private void ShowHome()
    {
        // Leaving for Home drops Welcome and any overlay. Home is built once, wired to its
        // navigation events and inserted at the bottom of PageHost, and stored notifications are
        // loaded, with toasts for unread ones, only on that first build.
        CloseWelcomeOverlay();
        _welcome = null;
        if (_home is null)
        {
            _home = new HomeView { DataContext = _services.GetRequiredService<HomeViewModel>() };
            _home.ProfileRequested += ShowProfile;
            _home.SettingsRequested += ShowSettings;
            _home.InformationRequested += ShowInformation;
            _home.DeviceDetailsRequested += ShowDeviceDetails;
            _home.GuestRequested += () => ShowWelcome(signUpTab: true);
            _home.LogoutRequested += OnLogoutRequested;
            PageHost.Children.Insert(0, _home);
            // The loading task is discarded and nothing waits for it.
            _ = (DataContext as MainWindowViewModel)?.Notifications.LoadStoredNotificationsAsync(fireToastsForUnread: true);
        }

        // A null page removes whatever page was showing, leaving Home as the visible child.
        SetStep(AppStep.Home, null);
    }

    private void ShowProfile()
    {
        // A new ProfileView is built on each visit, over the container's ProfileViewModel.
        var profile = new ProfileView { DataContext = _services.GetRequiredService<ProfileViewModel>() };
        profile.BackRequested += ShowHome;
        SetStep(AppStep.Profile, profile);
    }

    private void ShowSettings()
    {
        if (_settings is null)
        {
            _settings = new SettingsView();
            _settings.BackRequested += ShowHome;
            var updates = _services.GetRequiredService<UpdateCheckService>();
            _settings.ConfigureUpdateChecking(updates.CheckNowAsync, null);
        }

        SetStep(AppStep.Settings, _settings);
    }

    private void ShowInformation()
    {
        if (_information is null)
        {
            _information = new InformationView();
            _information.BackRequested += ShowHome;
        }

        // The view is reused, but each visit starts again at its first section.
        _information.ResetToFirstSection();
        SetStep(AppStep.Information, _information);
    }

    private void ShowDeviceDetails(DeviceCardViewModel card)
    {
        // The model is resolved on every call, but handlers are wired only when the view is first
        // built.
        var vm = _services.GetRequiredService<DeviceDetailsViewModel>();
        if (_details is null)
        {
            _details = new DeviceDetailsView { DataContext = vm };
            // The view's Back runs the unsaved-changes check; the model says when leaving is settled.
            _details.BackRequested += () => vm.BackCommand.Execute(null);
            vm.BackRequested += ShowHome;
        }

        // SetDevice's task is discarded, so the step switches without waiting for it.
        _ = vm.SetDevice(card);
        SetStep(AppStep.DeviceDetails, _details);
    }

    private async void OnLogoutRequested()
    {
        await _auth.LogoutAsync();
        ShowWelcome();
    }

    // ── Session endings ──────────────────────────────────────────────────

    /// <summary>The server has deleted the account: the session ends as log-out ends it.</summary>
    private void OnAccountDeleted()
    {
        _auth.SignOut(notifySessionExpired: false, onWelcomeScreen: false);
        ShowWelcome();
    }

    private void OnSessionExpired()
    {
        // Only a ReturnToSignUp outcome changes the screen; any other outcome leaves the current
        // step as it is.
        if (_auth.HandleGuestSessionExpired() == GuestExpiryOutcome.ReturnToSignUp)
            ShowWelcome(signUpTab: true);
    }

    /// <summary>
    /// Handling is posted to the UI dispatcher. A token that is no longer the current one is
    /// ignored, so a late rejection of an older token does not end the present session.
    /// </summary>
    private void OnTokenRejected(string token) => Dispatcher.UIThread.Post(() =>
    {
        if (!_auth.IsCurrentToken(token))
            return;

        // onWelcomeScreen is true only when the step is Welcome itself, not one of its overlays,
        // and Welcome is rebuilt only when the outcome is SignedOut.
        if (_auth.SignOut(notifySessionExpired: true, onWelcomeScreen: _step == AppStep.Welcome) == SignOutOutcome.SignedOut)
            ShowWelcome();
    });

    // ── Title bar ────────────────────────────────────────────────────────

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Close sends the App to the tray, where a guest session past its time ends. With no tray here
    /// the window is minimised instead; coming back clears the tray state.
    /// </summary>
    private void OnCloseWindowClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
        _session.GoToTray();
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // _session is null until Start runs. After that, any change to a state other than
        // Minimized clears the tray flag.
        if (change.Property == WindowStateProperty && WindowState != WindowState.Minimized && _session is not null)
            _session.IsInTray = false;
    }
}
