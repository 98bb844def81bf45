using System.Collections.Specialized;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Services;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// The window's own state: the pointer it shows and the notification panel over every screen.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty] private StandardCursorType _resolvedCursorType = StandardCursorType.Arrow;

    public NotificationPanelViewModel Notifications { get; }

    public MainWindowViewModel(HomeViewModel home, NotificationService? toasts = null)
    {
        Notifications = new NotificationPanelViewModel(home, toasts);
    }
}

/// <summary>
/// The window's notification panel. It lists Home's notifications (the same items, so reading
/// or deleting one here does it there) and opens when a new one arrives.
/// </summary>
public partial class NotificationPanelViewModel : ViewModelBase
{
    private readonly HomeViewModel _home;
    private readonly NotificationService? _toasts;

    [ObservableProperty] private bool _isPanelVisible;

    public NotificationPanelViewModel(HomeViewModel home, NotificationService? toasts)
    {
        _home = home;
        _toasts = toasts;
        home.Notifications.CollectionChanged += OnHomeNotificationsChanged;
    }

    public System.Collections.ObjectModel.ObservableCollection<NotificationItemViewModel> Items => _home.Notifications;

    [RelayCommand]
    private void ClosePanel() => IsPanelVisible = false;

    /// <summary>
    /// Waits for the current owner's stored notifications; with <paramref name="fireToastsForUnread"/>
    /// the unread ones are announced and the panel opens.
    /// </summary>
    public async Task LoadFromCAsync(bool fireToastsForUnread)
    {
        await _home.NotificationsLoaded;
        if (!fireToastsForUnread) return;
        var unread = Items.Where(n => !n.IsRead).ToList();
        foreach (var item in unread) _toasts?.Show(item.Title);
        if (unread.Count > 0) IsPanelVisible = true;
    }

    private void OnHomeNotificationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A single new item is a fresh notification; a reload arrives as a reset followed by inserts
        // at the end and does not open the panel.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == 0 && e.NewItems is { Count: 1 }
            && e.NewItems[0] is NotificationItemViewModel { IsRead: false, StorageId: 0 })
            IsPanelVisible = true;
    }
}
