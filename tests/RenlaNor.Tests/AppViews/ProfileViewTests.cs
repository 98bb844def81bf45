using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.App.Views;
using RenlaNor.Common.Localization;
using RenlaNor.Tests.Cloud;
using static RenlaNor.Tests.AppViews.AppViewsTests;

namespace RenlaNor.Tests.AppViews;

/// <summary>The Profile page of the App's window as its start builds it, signed in to the cloud stand-in.</summary>
[Collection("FreshDatabases")]
public sealed class ProfileViewTests(CloudStandIn cloud) : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-profile-").FullName;
    private readonly List<ServiceProvider> _providers = [];

    public void Dispose()
    {
        foreach (var provider in _providers)
            provider.Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    [AvaloniaFact]
    public async Task NamesAndPhone_AreSavedFromTheirFields_AndShownAfterARestart()
    {
        var (window, _, _) = await SignedInWindowAsync();
        var profile = OpenProfile(window);
        profile.FindControl<TextBox>("FirstNameTextBox")!.Text = "Ann";
        profile.FindControl<TextBox>("LastNameTextBox")!.Text = "Kovalenko";
        profile.FindControl<TextBox>("PhoneTextBox")!.Text = "+380441234567";
        await ((ProfileViewModel)profile.DataContext!).SaveProfileCommand.ExecuteAsync(null);

        var (again, services) = StartWindow();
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
        Tap(window, profile.FindControl<Border>("SecurityNavItem")!);
        Assert.True(profile.FindControl<TextBox>("DeletePasswordTextBox")!.IsEffectivelyVisible);
        var vm = (ProfileViewModel)profile.DataContext!;

        vm.DeletePassword = "Wrong0ne";
        await vm.DeleteAccountCommand.ExecuteAsync(null);
        Assert.Equal(LocalizationManager.GetString("Auth_Error_INVALID_PASSWORD"), vm.ErrorMessage);
        Assert.Same(profile, Shown<ProfileView>(window));

        vm.DeletePassword = "Passw0rd";
        await vm.DeleteAccountCommand.ExecuteAsync(null);
        Assert.True(Shown<WelcomeView>(window)?.IsVisible);
        var storage = services.GetRequiredService<LocalStorageService>();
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
        File.WriteAllBytes(gif, Convert.FromBase64String("R0lGODlhAQABAIAAAP///wAAACwAAAAAAQABAAACAkQBADs="));
        await services.GetRequiredService<ProfileViewModel>().SetAvatarFromFileAsync(gif);
        Assert.EndsWith(".gif", services.GetRequiredService<UserProfile>().AvatarUrl);
        Dispatcher.UIThread.RunJobs();
        var home = Shown<HomeView>(window)!;
        var avatar = ((Canvas)home.ProfileBg.Parent!).Children.OfType<Avalonia.Controls.Shapes.Path>().Single(p => p.Fill is ImageBrush);
        Assert.True(avatar.IsVisible);
        Assert.NotNull(avatar.Data);

        var (_, restarted) = StartWindow();
        WaitUntil(() => restarted.GetRequiredService<HomeViewModel>().AvatarImage is not null);
        Assert.NotNull(restarted.GetRequiredService<ProfileViewModel>().AvatarImage);
    }

    private async Task<(MainWindow Window, ServiceProvider Services, string Email)> SignedInWindowAsync()
    {
        var (window, services) = StartWindow();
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
        home.ProfileButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        home.ProfilePopup.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        return Shown<ProfileView>(window)!;
    }

    private (MainWindow Window, ServiceProvider Services) StartWindow()
    {
        UseAppResources();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _dataHome);
        var services = App.App.BuildServices(new App.ConfigurationManager(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiSettings:UsersApiBaseUrl"] = cloud.Server.HttpBaseUrl })
            .Build()));
        _providers.Add(services);
        var window = new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
        window.Show();
        window.Start(services);
        Dispatcher.UIThread.RunJobs();
        return (window, services);
    }
}
