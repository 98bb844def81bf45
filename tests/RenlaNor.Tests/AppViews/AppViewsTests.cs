/*
 * Runs the App's main window headlessly from start through its pages. The tests check navigation,
 * restarts that reuse the same data folder, and flows against the cloud fixture or a local device
 * host. StartWindow makes every window: it loads the App's resources, points the data folder at
 * this instance's directory, builds the services, and shows and starts the window, so a second
 * call acts as a restart. Every provider is kept and disposed with the folder at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenlaNor.App;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.App.Views;
using RenlaNor.App.Views.DeviceDetailsSections;
using RenlaNor.App.Views.Information;
using RenlaNor.Common.Localization;
using RenlaNor.Stubs.Devices;
using RenlaNor.Tests.AppHome;
using RenlaNor.Tests.Cloud;

namespace RenlaNor.Tests.AppViews;

/// <summary>
/// The App's window as its start builds it: its services on a fresh data folder (no device host,
/// no account server), its styles and English strings on the headless application.
/// </summary>
[Collection("FreshDatabases")]
public sealed class AppViewsTests(CloudStandIn cloud) : IDisposable
{
    /// <summary>
    /// Every StartWindow in a test shares this folder, which is what lets a second start see the
    /// first one's storage.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-appviews-").FullName;
    /// <summary>
    /// Every provider StartWindow built, all disposed together in Dispose.
    /// </summary>
    private readonly List<ServiceProvider> _providers = [];

    public void Dispose()
    {
        foreach (var provider in _providers)
            provider.Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    [AvaloniaFact]
    public void Start_OpensWelcome_GuestReachesHome_AndARestartResumesTheGuestOnHome()
    {
        var (window, services) = StartWindow();
        Assert.True(Shown<WelcomeView>(window)?.IsVisible);

        // Get Started enters as a guest and replaces Welcome with Home.
        Welcome(window).GetStartedCommand.Execute(null);
        Assert.True(Shown<HomeView>(window)?.IsVisible);
        Assert.True(services.GetRequiredService<SessionService>().IsGuest);
        // Closing the window and disposing the services ends this run, and the data folder stays
        // for the restart below.
        window.Close();
        services.Dispose();

        var (again, _) = StartWindow();
        // After the restart Welcome is not in the page host at all, not merely hidden.
        Assert.Null(Shown<WelcomeView>(again));
        Assert.True(Shown<HomeView>(again)?.IsVisible);
    }

    [AvaloniaFact]
    public async Task ARestartedGuest_KeepsItsStoredCard_AndDoesNotAnnounceItAsNewAgain()
    {
        // A device host serving one Taipan device, reached by the App's own device service.
        var host = await HomeAndCloudTests.StartHostAsync([new TaipanStandInDevice()]);
        try
        {
            var (window, services, _) = GuestHome();
            var guest = services.GetRequiredService<SessionService>().SessionId.ToString();
            var storage = services.GetRequiredService<LocalStorageService>();
            // Waits until storage holds the device and its new-device notification for this guest
            // session.
            await HomeAndCloudTests.Until(() => storage.GetDevices("guest", guest).Count == 1 && storage.GetNotifications("guest", guest).Count == 1);
            window.Close();
            services.Dispose();

            var (_, restarted) = StartWindow();
            var home = restarted.GetRequiredService<HomeViewModel>();
            // After the restart the stored card must be connected again and the stored
            // notifications loaded before anything is counted.
            await HomeAndCloudTests.Until(() => home.NotificationsLoaded.IsCompleted && home.Devices.OfType<DeviceCardViewModel>().Any(c => c.Connected));
            Assert.Equal("Taipan", Assert.Single(home.Devices.OfType<DeviceCardViewModel>()).Name);
            // There is still only one new-device notification: the reconnect after the restart
            // adds none.
            Assert.Single(home.Notifications, n => n.Title == LocalizationManager.GetString("Notification_NewDeviceConnected"));
            Assert.Single(restarted.GetRequiredService<LocalStorageService>().GetDevices("guest", guest));
            restarted.Dispose();
        }
        finally
        {
            // The host is stopped and disposed even when an assertion fails.
            await host.StopAsync();
            await host.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public void Start_ResumesARememberedSignInOnHome_UnlessItsTokenExpired()
    {
        var (_, services) = StartWindow();
        services.GetRequiredService<LocalStorageService>()
            .SaveAuth(7, "kept@example.com", "kept", "token-1", DateTime.UtcNow.AddDays(1));
        services.Dispose();

        var (window, resumed) = StartWindow();
        Assert.True(Shown<HomeView>(window)?.IsVisible);
        Assert.Equal("token-1", resumed.GetRequiredService<UserProfile>().SessionToken);
        resumed.GetRequiredService<LocalStorageService>()
            .SaveAuth(7, "kept@example.com", "kept", "token-1", DateTime.UtcNow.AddMinutes(-1));
        resumed.Dispose();

        var (expired, _) = StartWindow();
        Assert.True(Shown<WelcomeView>(expired)?.IsVisible);
    }

    [AvaloniaFact]
    public async Task ARememberedSignIn_ShowsTheStoredCardAndNotificationOnce_AndPulls()
    {
        // Creates a signed-in cloud account and uploads a macro for the same ids as the stored
        // device, so a pull can be seen in local storage.
        var (_, token, customerId) = await cloud.SignedInAsync(new AuthApiService(cloud.NewClient()));
        var owner = customerId.ToString();
        await new SyncApiService(cloud.NewClient()).CreateMacroAsync(token,
            SettingsSyncService.BuildMacroRequest(new MacroRecord { Uid = Guid.NewGuid().ToString(), Name = "Burst", RepeatCount = 1 }, 0x3554, 0xF58A));
        var (_, first) = StartWindow(cloud.Server.HttpBaseUrl);
        var storage = first.GetRequiredService<LocalStorageService>();
        storage.SaveAuth(customerId, "kept@example.com", "kept", token, DateTime.UtcNow.AddDays(1));
        // The device and notification are written straight into storage with schedule: false
        // before the first services are disposed.
        storage.AddDevice("user", owner, new DeviceRecord { Name = "Taipan", VendorId = 0x3554, ProductId = 0xF58A, CardType = "single" }, schedule: false);
        storage.AddNotification("user", owner, new NotificationRecord { Title = "Kept", CreatedAt = DateTime.Now }, schedule: false);
        first.Dispose();

        var (_, resumed) = StartWindow(cloud.Server.HttpBaseUrl);
        var home = resumed.GetRequiredService<HomeViewModel>();
        var pulled = resumed.GetRequiredService<LocalStorageService>();
        // Waits for both the stored notifications and the macro fetched from the server.
        WaitUntil(() => home.NotificationsLoaded.IsCompleted && pulled.GetMacros("user", owner, 0x3554, 0xF58A).Count > 0);

        Assert.Equal("Taipan", Assert.Single(home.Devices.OfType<DeviceCardViewModel>()).Name);
        Assert.Equal("Kept", Assert.Single(home.Notifications).Title);
        Assert.Equal("Burst", Assert.Single(pulled.GetMacros("user", owner, 0x3554, 0xF58A)).Name);
    }

    [AvaloniaFact]
    public void ContactUs_SendStaysDisabledUntilTheFormIsValid()
    {
        var (window, services) = StartWindow();
        Welcome(window).GetStartedCommand.Execute(null);
        var home = services.GetRequiredService<HomeViewModel>();
        home.OpenContactUs();
        Dispatcher.UIThread.RunJobs();
        // The Send button is found by its bound command rather than by name.
        var send = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == home.SendContactUsCommand);
        // A button's effective enabled state follows its command's CanExecute, so false here means
        // the empty form is refused.
        Assert.False(send.IsEffectivelyEnabled);

        (home.ContactUsEmail, home.ContactUsTopic, home.ContactUsMessage) = ("a@example.com", "Battery", "The receiver's level shows.");
        // Pumped so the command's can-execute change reaches the button.
        Dispatcher.UIThread.RunJobs();
        Assert.True(send.IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public void AgreementTerms_ShowTheDocumentInTheCurrentLanguage_AndBackKeepsTheForm()
    {
        var (window, _) = StartWindow();
        var form = Welcome(window);
        form.SignUpEmail = "new@example.com";
        // The language is switched before the document opens, and because it is global it is set
        // back to English in finally.
        LocalizationManager.SetLanguage("uk");
        try
        {
            form.ShowTermsCommand.Execute(LegalDocument.PrivacyPolicy);
            var terms = Shown<AgreementTermsView>(window)!;
            // The document host holds the Ukrainian privacy policy view.
            Assert.IsType<PrivacyPolicyUkView>(terms.FindControl<ContentControl>("DocumentHost")!.Content);
            Assert.False(Shown<WelcomeView>(window)!.IsVisible);

            terms.FindControl<Button>("BackButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Assert.Null(Shown<AgreementTermsView>(window));
            // Back shows the same Welcome view model, so the text typed before is kept.
            Assert.Same(form, Shown<WelcomeView>(window)!.DataContext);
            Assert.Equal("new@example.com", form.SignUpEmail);
        }
        finally
        {
            LocalizationManager.SetLanguage("en");
        }
    }

    [AvaloniaFact]
    public void Start_EndsAGuestSessionPastItsLength_AndTheNextGuestStartsAfresh()
    {
        var (window, services) = StartWindow();
        Welcome(window).GetStartedCommand.Execute(null);
        // Waits until the guest session is written as active before the services are disposed.
        WaitUntil(() => services.GetRequiredService<LocalStorageService>().GetSessionState().State == SessionState.Active);
        services.Dispose();
        // With Pooling=False the connection really closes at the end of the using block, so the
        // next start opens the file alone.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(_dataHome, "RenlaNor", "storage.db")};Pooling=False"))
        {
            db.Open();
            using var backdate = db.CreateCommand();
            backdate.CommandText = "UPDATE app_session SET started_at = $at";
            // Worked case: with a session length of N hours, started_at is moved N + 1 hours back,
            // one hour past the limit, and written in the round-trip "O" format.
            backdate.Parameters.AddWithValue("$at", DateTime.UtcNow.AddHours(-AppSettings.SessionTimeHours - 1).ToString("O"));
            backdate.ExecuteNonQuery();
        }

        var (again, restarted) = StartWindow();
        var storage = restarted.GetRequiredService<LocalStorageService>();
        Assert.True(Shown<WelcomeView>(again)?.IsVisible);
        // While Welcome is shown, the expired session is cleared to None.
        WaitUntil(() => storage.GetSessionState().State == SessionState.None);
        Assert.Equal(SessionState.None, storage.GetSessionState().State);

        Welcome(again).GetStartedCommand.Execute(null);
        WaitUntil(() => storage.GetSessionState().State == SessionState.Active);
        // The new session starts now, not at the backdated time.
        Assert.InRange(storage.GetSessionState().StartedAt!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [AvaloniaFact]
    public void DeviceCard_TapOpensItsDetails_ButATapOnItsMenuDoesNot()
    {
        var (window, services, home) = GuestHome();
        var card = new SingleCardViewModel { Name = "Test Mouse", HasWire = true, SupportsButtonRemap = true };
        // Inserted at the front of Home's list and pumped so its SingleCard view exists.
        home.Devices.Insert(0, card);
        Dispatcher.UIThread.RunJobs();
        var cardView = window.GetVisualDescendants().OfType<SingleCard>().Single();

        var dots = cardView.FindControl<Button>("DotsButton")!;
        // The first tap opens the card's menu overlay, and the second tap on the same button must
        // not open the details page.
        Tap(window, dots);
        Assert.True(cardView.FindControl<Border>("DotsOverlay")!.IsVisible);
        Tap(window, dots);
        Assert.Null(Shown<DeviceDetailsView>(window));

        Tap(window, cardView);
        var details = Shown<DeviceDetailsView>(window)!;
        Assert.False(Shown<HomeView>(window)!.IsVisible);
        Assert.Same(card, services.GetRequiredService<DeviceDetailsViewModel>().Device);
        // Lists the sections whose nav buttons are visible. It is read again on each call because
        // sections appear after loading.
        List<NavSection> ShownSections() => details.FindControl<StackPanel>("NavPanel")!.Children
            .OfType<NavSectionButton>().Where(b => b.IsVisible).Select(b => b.Section).ToList();
        WaitUntil(() => ShownSections().Count > 2);
        var shownSections = ShownSections();
        // Buttons is shown because the card supports remap, and RGB lighting is absent because
        // SupportsRgb is left false.
        Assert.Contains(NavSection.Buttons, shownSections);
        Assert.DoesNotContain(NavSection.RgbLighting, shownSections);
        var buttonsNav = details.FindControl<StackPanel>("NavPanel")!.Children.OfType<NavSectionButton>().Single(b => b.Section == NavSection.Buttons);
        Tap(window, buttonsNav);
        Assert.True(services.GetRequiredService<DeviceDetailsViewModel>().IsButtonsSectionVisible);

        details.FindControl<Button>("BackButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(Shown<HomeView>(window)!.IsVisible);
    }

    [AvaloniaFact]
    public void HeadsetDetails_DrawTheCatalogueGlowWithItsBlur_AndOfferTheAudioSection()
    {
        var (window, services, home) = GuestHome();
        // A dongle headset that offers output and microphone volume.
        home.Devices.Insert(0, new SingleCardViewModel { Name = "Cosmo", HasDongle = true, SupportedAudioSettings = ["OutputVolume", "MicrophoneVolume"] });
        Dispatcher.UIThread.RunJobs();

        Tap(window, window.GetVisualDescendants().OfType<SingleCard>().First(c => c.DataContext is SingleCardViewModel { Name: "Cosmo" }));
        var details = Shown<DeviceDetailsView>(window)!;
        // Looks for a path drawn with a blur of radius 45.
        bool GlowBlurred() => details.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().Any(p => p.Effect is BlurEffect { Radius: 45 });
        bool AudioOffered() => details.FindControl<StackPanel>("NavPanel")!.Children.OfType<NavSectionButton>().Any(b => b is { Section: NavSection.Audio, IsVisible: true });
        // Both checks are waited for and then asserted, since WaitUntil itself never fails.
        WaitUntil(() => GlowBlurred() && AudioOffered());
        Assert.True(GlowBlurred());
        Assert.True(AudioOffered());
    }

    [AvaloniaFact]
    public void NotificationPanel_ClosesOnAClickOutsideIt_AndCloseSendsTheAppToTheTray()
    {
        var (window, services) = StartWindow();
        var notifications = ((MainWindowViewModel)window.DataContext!).Notifications;
        notifications.IsPanelVisible = true;

        var titleBar = window.FindControl<Grid>("TitleBar")!;
        // A press on the title bar at (300, 20) in its own coordinates, outside the panel, closes
        // the panel.
        window.MouseDown(titleBar.TranslatePoint(new Point(300, 20), window)!.Value, MouseButton.Left);
        Assert.False(notifications.IsPanelVisible);

        window.FindControl<Button>("CloseWindowButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Close minimizes the window and marks the session as in the tray instead of ending it.
        Assert.Equal(WindowState.Minimized, window.WindowState);
        Assert.True(services.GetRequiredService<SessionService>().IsInTray);
    }

    private (MainWindow Window, ServiceProvider Services) StartWindow(string apiUrl = "http://127.0.0.1:9/")
    {
        // Resources are added to the shared headless application only once.
        UseAppResources();
        // Set before BuildServices so the services' data folder is this test's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _dataHome);
        var configuration = new App.ConfigurationManager(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiSettings:UsersApiBaseUrl"] = apiUrl })
            .Build());
        var services = App.App.BuildServices(configuration);
        _providers.Add(services);
        // Storage is resolved before the window is made and started.
        services.GetRequiredService<LocalStorageService>();
        var window = new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
        window.Show();
        window.Start(services);
        // Pumps the dispatcher so the first page is in place when this returns.
        Dispatcher.UIThread.RunJobs();
        return (window, services);
    }

    [AvaloniaFact]
    public async Task NamesAndPhone_AreSavedFromTheirFields_AndShownAfterARestart()
    {
        var (window, _, _) = await SignedInWindowAsync();
        var profile = OpenProfile(window);
        // Text is set on the text boxes, so the values reach the view model through their
        // bindings.
        profile.FindControl<TextBox>("FirstNameTextBox")!.Text = "Ann";
        profile.FindControl<TextBox>("LastNameTextBox")!.Text = "Kovalenko";
        profile.FindControl<TextBox>("PhoneTextBox")!.Text = "+380441234567";
        await ((ProfileViewModel)profile.DataContext!).SaveProfileCommand.ExecuteAsync(null);

        var (again, services) = StartWindow(cloud.Server.HttpBaseUrl);
        // Waits until the restarted services have loaded the phone before Profile is opened.
        WaitUntil(() => services.GetRequiredService<UserProfile>().Phone.Length > 0);
        var shown = OpenProfile(again);
        Assert.Equal(("Ann", "Kovalenko", "+380441234567"), (shown.FindControl<TextBox>("FirstNameTextBox")!.Text,
            shown.FindControl<TextBox>("LastNameTextBox")!.Text, shown.FindControl<TextBox>("PhoneTextBox")!.Text));
    }

    [AvaloniaFact]
    public async Task Security_RefusesAWrongPassword_AndDeletingTheAccountEndsTheSession()
    {
        var (window, services, email) = await SignedInWindowAsync();
        var profile = OpenProfile(window);
        // Opens the Security section, where the delete-password field must be visible.
        Tap(window, profile.FindControl<Border>("SecurityNavItem")!);
        Assert.True(profile.FindControl<TextBox>("DeletePasswordTextBox")!.IsEffectivelyVisible);
        var vm = (ProfileViewModel)profile.DataContext!;

        vm.DeletePassword = "Wrong0ne";
        await vm.DeleteAccountCommand.ExecuteAsync(null);
        Assert.Equal(LocalizationManager.GetString("Auth_Error_INVALID_PASSWORD"), vm.ErrorMessage);
        // A wrong password keeps the same Profile page shown.
        Assert.Same(profile, Shown<ProfileView>(window));

        vm.DeletePassword = "Passw0rd";
        await vm.DeleteAccountCommand.ExecuteAsync(null);
        Assert.True(Shown<WelcomeView>(window)?.IsVisible);
        var storage = services.GetRequiredService<LocalStorageService>();
        // The saved sign-in is removed, and the server no longer accepts the account's password.
        WaitUntil(() => storage.LoadSavedAuth() is null);
        Assert.Null(storage.LoadSavedAuth());
        using var http = cloud.NewClient();
        Assert.False((await new AuthApiService(http).LoginAsync(email, "Passw0rd")).Success);
    }

    [AvaloniaFact]
    public async Task GifAvatar_IsUploaded_ShowsInTheHomeHeader_AndAgainAfterARestart()
    {
        var (window, services, _) = await SignedInWindowAsync();
        var gif = Path.Combine(_dataHome, "avatar.gif");
        // The bytes of a base64 literal are written as avatar.gif in the data folder.
        File.WriteAllBytes(gif, Convert.FromBase64String("R0lGODlhAQABAIAAAP///wAAACwAAAAAAQABAAACAkQBADs="));
        await services.GetRequiredService<ProfileViewModel>().SetAvatarFromFileAsync(gif);
        Assert.EndsWith(".gif", services.GetRequiredService<UserProfile>().AvatarUrl);
        Dispatcher.UIThread.RunJobs();
        var home = Shown<HomeView>(window)!;
        // The avatar is the path among the profile background's siblings whose fill is an image
        // brush.
        var avatar = ((Canvas)home.ProfileBg.Parent!).Children.OfType<Avalonia.Controls.Shapes.Path>().Single(p => p.Fill is ImageBrush);
        Assert.True(avatar.IsVisible);
        Assert.NotNull(avatar.Data);

        var (_, restarted) = StartWindow(cloud.Server.HttpBaseUrl);
        // After a restart the avatar is loaded again for both Home and Profile.
        WaitUntil(() => restarted.GetRequiredService<HomeViewModel>().AvatarImage is not null);
        Assert.NotNull(restarted.GetRequiredService<ProfileViewModel>().AvatarImage);
    }

    /// <summary>
    /// Signs in through the Welcome form with a fresh cloud account and the password "Passw0rd",
    /// then waits for Home and for the profile to hold that email.
    /// </summary>
    private async Task<(MainWindow Window, ServiceProvider Services, string Email)> SignedInWindowAsync()
    {
        var (window, services) = StartWindow(cloud.Server.HttpBaseUrl);
        using var http = cloud.NewClient();
        var (email, _, _) = await cloud.SignedInAsync(new AuthApiService(http));
        var welcome = (WelcomeViewModel)Shown<WelcomeView>(window)!.DataContext!;
        welcome.SignInEmail = email;
        welcome.SignInPassword = "Passw0rd";
        await welcome.SignInCommand.ExecuteAsync(null);
        WaitUntil(() => Shown<HomeView>(window)?.IsVisible == true && services.GetRequiredService<UserProfile>().Email == email);
        return (window, services, email);
    }

    /// <summary>Profile from the Home header's menu, as a click opens it.</summary>
    private static ProfileView OpenProfile(MainWindow window)
    {
        var home = Shown<HomeView>(window)!;
        home.ProfileButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Clicks the first button in the header menu, which must stay the Profile entry.
        home.ProfilePopup.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        return Shown<ProfileView>(window)!;
    }

    /// <summary>A guest on Home, with the panel of stored notifications that Home announces once loaded closed.</summary>
    private (MainWindow Window, ServiceProvider Services, HomeViewModel Home) GuestHome()
    {
        var (window, services) = StartWindow();
        Welcome(window).GetStartedCommand.Execute(null);
        var home = services.GetRequiredService<HomeViewModel>();
        WaitUntil(() => home.NotificationsLoaded.IsCompleted);
        Dispatcher.UIThread.RunJobs();
        ((MainWindowViewModel)window.DataContext!).Notifications.IsPanelVisible = false;
        return (window, services, home);
    }

    private static WelcomeViewModel Welcome(MainWindow window) =>
        (WelcomeViewModel)Shown<WelcomeView>(window)!.DataContext!;

    /// <summary>
    /// SingleOrDefault gives null when no page of that type is in the host, and throws if there are
    /// two.
    /// </summary>
    private static T? Shown<T>(MainWindow window) where T : Control =>
        window.FindControl<Grid>("PageHost")!.Children.OfType<T>().SingleOrDefault();

    private static void Tap(Window window, Control target)
    {
        // Worked case: a 100×40 control is pressed at (50, 20) in its own coordinates, translated
        // into window coordinates.
        var point = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        // A press and a release at the same point make the tap.
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static void WaitUntil(Func<bool> done)
    {
        // Runs up to 100 rounds of a 20 ms sleep plus a dispatcher pump, about 2 s in all. It
        // returns without failing, so callers assert afterwards.
        for (var tries = 0; tries < 100 && !done(); tries++)
        {
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>The App's styles, the frame geometry App.axaml holds, and its English strings.</summary>
    internal static void UseAppResources()
    {
        var app = Application.Current!;
        // The frame geometry key marks that the resources were already added to the shared
        // application.
        if (app.Resources.ContainsKey("CutCornerFrameGeometry"))
            return;
        app.Resources["CutCornerFrameGeometry"] = Geometry.Parse("M0,0 L44,0 L56,12 L56,56 L12,56 L0,44 Z");
        // The include's base URI is the test assembly, and its source is the App's style file.
        app.Styles.Add(new StyleInclude(new Uri("avares://RenlaNor.Tests/"))
        {
            Source = new Uri("avares://RenlaNor.App/src/Styles/AppStyles.axaml")
        });
        // Merges the English strings into the application's resources.
        app.Resources.MergedDictionaries.Add((IResourceProvider)AvaloniaXamlLoader.Load(
            new Uri("avares://RenlaNor.App/Resources/Strings.en.axaml")));
    }
}
