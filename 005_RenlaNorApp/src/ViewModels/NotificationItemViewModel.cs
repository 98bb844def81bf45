using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// One inbox notification: Home's list and day groups and the window's notification panel show
/// the same items. StorageId is 0 until the row is written.
/// </summary>
public partial class NotificationItemViewModel : ViewModelBase
{
    public int StorageId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string Time { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string IconData { get; set; } = string.Empty;
    public string IconUri { get; set; } = string.Empty;
    public double IconWidth { get; set; }
    public double IconHeight { get; set; }
    public DateTime Timestamp { get; set; }

    /// <summary>Set once the item is deleted, so a queued insert removes its row again.</summary>
    public bool IsDeleted { get; set; }

    public bool HasIconData => !string.IsNullOrEmpty(IconData);
    public bool HasIconUri => !HasIconData && !string.IsNullOrEmpty(IconUri);

    /// <summary>Items that share a scope stack in the window panel; empty for stand-alone ones.</summary>
    public string ScopeKey { get; set; } = string.Empty;
    public int ScopeId { get; set; }

    [ObservableProperty] private bool _isRead;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isVisible = true;

    public event Action<NotificationItemViewModel>? DeleteRequested;

    [RelayCommand]
    private void Delete() => DeleteRequested?.Invoke(this);

    [RelayCommand]
    private void MarkAsRead() => IsRead = true;

    [RelayCommand]
    private void MarkAsUnread() => IsRead = false;
}
