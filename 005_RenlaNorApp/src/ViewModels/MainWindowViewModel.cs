using System.Collections.ObjectModel;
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
/// The window's pop-up panel of notifications that arrived since it was last closed. The items
/// are Home's own, so reading or deleting one here does it in Home's list and storage.
/// </summary>
public partial class NotificationPanelViewModel : ViewModelBase
{
    private readonly HomeViewModel _home;
    private readonly NotificationService? _toasts;

    [ObservableProperty] private bool _isPanelVisible;

    public ObservableCollection<NotificationItemViewModel> Items { get; } = [];

    public NotificationPanelViewModel(HomeViewModel home, NotificationService? toasts)
    {
        _home = home;
        _toasts = toasts;
        home.Notifications.CollectionChanged += OnHomeNotificationsChanged;
    }

    [RelayCommand]
    private void ClosePanel()
    {
        IsPanelVisible = false;
        Items.Clear();
    }

    /// <summary>
    /// Waits for the current owner's stored notifications; with <paramref name="fireToastsForUnread"/>
    /// the unread ones are announced and shown in the panel.
    /// </summary>
    public async Task LoadStoredNotificationsAsync(bool fireToastsForUnread)
    {
        await _home.NotificationsLoaded;
        if (!fireToastsForUnread) return;
        foreach (var item in _home.Notifications.Where(n => !n.IsRead && !Items.Contains(n)))
        {
            Items.Add(item);
            _toasts?.Show(item.Title);
        }
        if (Items.Count > 0) IsPanelVisible = true;
    }

    private void OnHomeNotificationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A fresh notification is inserted alone at the top before it is stored; a reload inserts
        // stored ones and does not pop up.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == 0 && e.NewItems is { Count: 1 }
            && e.NewItems[0] is NotificationItemViewModel { IsRead: false, StorageId: 0 } item)
        {
            Items.Insert(0, item);
            IsPanelVisible = true;
            return;
        }
        // Items deleted or cleared in Home leave the panel too.
        foreach (var gone in Items.Where(i => !_home.Notifications.Contains(i)).ToList())
            Items.Remove(gone);
        if (Items.Count == 0) IsPanelVisible = false;
    }
}
