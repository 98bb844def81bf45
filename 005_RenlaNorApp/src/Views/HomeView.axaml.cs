/*
 * Drives the home screen's code-behind: it wires a HomeViewModel to popups, tab switching, hover
 * highlights and device cards, and raises navigation events for the host to handle. The current
 * view model is cached so its events can be detached when the DataContext changes or the view
 * unloads. Each device card's OpenSettingsRequested is subscribed once per view model on load,
 * then kept in step with the Devices collection as items are added or removed. Card taps and
 * settings requests both end in DeviceDetailsRequested, but only for connected cards.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Cached so the handlers attached to it can be removed from this same instance later, even
    /// after DataContext already points elsewhere.
    /// </summary>
    private HomeViewModel? _vm;
    /// <summary>
    /// Makes the per-card subscription pass in RefreshOpenSettingsSubscriptions run once per view
    /// model; it is cleared whenever a new view model is attached.
    /// </summary>
    private bool _openSettingsSubscriptionsInitialized;
    /// <summary>
    /// Tracks which primary tab is selected; the hover handlers use it so only the unselected tab
    /// shows a hover background.
    /// </summary>
    private bool _showingSupportedDevices;
    public event Action? GuestRequested;
    public event Action? ProfileRequested;
    public event Action? InformationRequested;
    public event Action? SettingsRequested;
    public event Action? LogoutRequested;
    public event Action<DeviceCardViewModel>? DeviceDetailsRequested;

    public HomeView()
    {
        InitializeComponent();
        ((Panel)Content!).Children.Add(new HomeOverlaysView());
        // The view opens on the devices section, with its selected background shown.
        SetPrimarySection(false);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model first, or it would keep invoking this view's
        // handlers after being replaced.
        if (_vm is not null)
        {
            _vm.Devices.CollectionChanged -= OnDevicesCollectionChanged;
            foreach (var card in _vm.Devices.OfType<DeviceCardViewModel>())
                UnsubscribeOpenSettings(card);
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.LogoutRequested -= OnVmLogoutRequested;
        }

        _vm = DataContext as HomeViewModel;

        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.Devices.CollectionChanged += OnDevicesCollectionChanged;
            _vm.LogoutRequested += OnVmLogoutRequested;
            // Cleared so the next OnLoaded subscribes the cards of this new view model.
            _openSettingsSubscriptionsInitialized = false;
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _vm?.Start();
        RefreshOpenSettingsSubscriptions();
        // Handlers for both direct and bubbling routes catch pointer events raised on the button
        // itself or passed up from its child elements.
        GamesTabButton.AddHandler(PointerEnteredEvent, OnGamesTabPointerEntered, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        GamesTabButton.AddHandler(PointerExitedEvent, OnGamesTabPointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        StatisticsTabButton.AddHandler(PointerEnteredEvent, OnStatisticsTabPointerEntered, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        StatisticsTabButton.AddHandler(PointerExitedEvent, OnStatisticsTabPointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // Mirrors the detach steps in OnDataContextChanged so the view model holds no references
        // to an unloaded view.
        _vm?.Stop();
        if (_vm is not null)
        {
            _vm.Devices.CollectionChanged -= OnDevicesCollectionChanged;
            foreach (var card in _vm.Devices.OfType<DeviceCardViewModel>())
                UnsubscribeOpenSettings(card);
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.LogoutRequested -= OnVmLogoutRequested;
        }
    }

    private void OnProfileButtonClick(object? sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = !ProfilePopup.IsOpen;
    }

    private void OnSettingsButtonClick(object? sender, RoutedEventArgs e)
    {
        SettingsRequested?.Invoke();
    }

    private void OnProfileMenuProfileClick(object? sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = false;
        ProfileRequested?.Invoke();
    }

    private void OnVmLogoutRequested()
    {
        ProfilePopup.IsOpen = false;
        LogoutRequested?.Invoke();
    }

    private void OnMenuContactUsClick(object? sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = false;
        GuestPopup.IsOpen = false;
        if (DataContext is HomeViewModel vm)
            vm.OpenContactUs();
    }

    private void OnMenuInformationClick(object? sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = false;
        GuestPopup.IsOpen = false;
        InformationRequested?.Invoke();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HomeViewModel.IsLogoutConfirmOpen))
        {
            // Opening the logout confirmation closes the profile popup, so the two never show at
            // the same time.
            if (_vm?.IsLogoutConfirmOpen == true && ProfilePopup.IsOpen)
                ProfilePopup.IsOpen = false;
        }
    }

    private void SubscribeOpenSettings(DeviceCardViewModel card)
    {
        // Removing before adding keeps the subscription idempotent: a card passed here twice still
        // ends up with one handler.
        card.OpenSettingsRequested -= OnCardOpenSettingsRequested;
        card.OpenSettingsRequested += OnCardOpenSettingsRequested;
    }

    private void UnsubscribeOpenSettings(DeviceCardViewModel card)
    {
        card.OpenSettingsRequested -= OnCardOpenSettingsRequested;
    }

    private void RefreshOpenSettingsSubscriptions()
    {
        if (_vm is null)
            return;
        if (_openSettingsSubscriptionsInitialized)
            return;
        // Cards already present are subscribed here; cards added later are handled by
        // OnDevicesCollectionChanged.
        foreach (var card in _vm.Devices.OfType<DeviceCardViewModel>())
            SubscribeOpenSettings(card);
        _openSettingsSubscriptionsInitialized = true;
    }

    private void OnCardOpenSettingsRequested(DeviceCardViewModel card)
    {
        // Same rule as a tap: settings requests from disconnected cards are ignored.
        if (!card.Connected)
            return;
        DeviceDetailsRequested?.Invoke(card);
    }

    private void OnGuestButtonClick(object? sender, RoutedEventArgs e)
    {
        GuestPopup.IsOpen = !GuestPopup.IsOpen;
    }

    private void OnGuestMenuSignUpClick(object? sender, RoutedEventArgs e)
    {
        GuestPopup.IsOpen = false;
        GuestRequested?.Invoke();
    }

    private void OnDeviceCardTapped(object? sender, TappedEventArgs e)
    {
        // The sender is the card's control, and its DataContext is the card's view model.
        if (sender is not Control control || control.DataContext is not DeviceCardViewModel vm)
            return;
        // A tap inside the dots button or its overlay belongs to that menu and must not also open
        // the details page.
        if (e.Source is StyledElement element && IsInsideDotsMenu(element))
            return;
        if (!vm.Connected)
            return;
        DeviceDetailsRequested?.Invoke(vm);
    }

    private void OnDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Replace change fills both OldItems and NewItems, so old cards are unsubscribed before
        // new ones are subscribed.
        if (e.OldItems is not null)
        {
            foreach (var card in e.OldItems.OfType<DeviceCardViewModel>())
                UnsubscribeOpenSettings(card);
        }
        if (e.NewItems is not null)
        {
            foreach (var card in e.NewItems.OfType<DeviceCardViewModel>())
                SubscribeOpenSettings(card);
        }
    }

    private static bool IsInsideDotsMenu(StyledElement source)
    {
        // Walks up the parent chain from the tapped element. For example, text inside the button
        // named DotsButton reaches that Button one step up and returns true; reaching the root
        // without a match returns false.
        for (global::Avalonia.StyledElement? current = source; current is not null; current = current.Parent)
        {
            if (current is Button { Name: "DotsButton" })
                return true;
            if (current is Control { Name: "DotsOverlay" })
                return true;
        }
        return false;
    }

    private void OnDevicesTabClick(object? sender, RoutedEventArgs e)
    {
        SetPrimarySection(false);
    }

    private void OnSupportedDevicesTabClick(object? sender, RoutedEventArgs e)
    {
        SetPrimarySection(true);
    }

    private void SetPrimarySection(bool showSupportedDevices)
    {
        // Recorded so the pointer-entered handlers know which tab is unselected.
        _showingSupportedDevices = showSupportedDevices;
        DevicesSection.IsVisible = !showSupportedDevices;
        SupportedDevicesSection.IsVisible = showSupportedDevices;
        DevicesSelectedBg.IsVisible = !showSupportedDevices;
        SupportedDevicesSelectedBg.IsVisible = showSupportedDevices;
        // Clears any hover background, so the tab that was just clicked does not keep its hover
        // look on top of the selected look.
        DevicesHoverBg.IsVisible = false;
        SupportedDevicesHoverBg.IsVisible = false;
    }

    private void OnDevicesTabPointerEntered(object? sender, PointerEventArgs e)
    {
        // The hover background appears only while the other section is showing.
        if (_showingSupportedDevices)
            DevicesHoverBg.IsVisible = true;
    }

    private void OnDevicesTabPointerExited(object? sender, PointerEventArgs e)
    {
        DevicesHoverBg.IsVisible = false;
    }

    private void OnSupportedDevicesTabPointerEntered(object? sender, PointerEventArgs e)
    {
        if (!_showingSupportedDevices)
            SupportedDevicesHoverBg.IsVisible = true;
    }

    private void OnSupportedDevicesTabPointerExited(object? sender, PointerEventArgs e)
    {
        SupportedDevicesHoverBg.IsVisible = false;
    }

    private void OnGamesTabPointerEntered(object? sender, PointerEventArgs e)
    {
        // The games and statistics tabs have no selected state, so their hover background shows
        // whenever the pointer is over them.
        GamesHoverBg.IsVisible = true;
    }

    private void OnGamesTabPointerExited(object? sender, PointerEventArgs e)
    {
        GamesHoverBg.IsVisible = false;
    }

    private void OnStatisticsTabPointerEntered(object? sender, PointerEventArgs e)
    {
        StatisticsHoverBg.IsVisible = true;
    }

    private void OnStatisticsTabPointerExited(object? sender, PointerEventArgs e)
    {
        StatisticsHoverBg.IsVisible = false;
    }
}
