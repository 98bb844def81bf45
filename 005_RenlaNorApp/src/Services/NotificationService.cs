/*
 * Shows one toast text at a time and hides it after five seconds; each Show or Hide cancels the
 * timer left by the previous Show.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RenlaNor.App.Services;

/// <summary>
/// Lightweight in-window toast overlay.
/// </summary>
public partial class NotificationService : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _text = string.Empty;

    private CancellationTokenSource? _cts;

    public void Show(string text)
    {
        _cts?.Cancel();
        _cts?.Dispose();

        Text = text;
        IsVisible = true;

        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Delay(5000, cts.Token).ContinueWith(t =>
        {
            // A cancelled delay ends as Canceled, so only a toast that was neither replaced nor
            // hidden gets hidden. The continuation runs off the UI thread, which is why the change
            // is posted.
            if (t.Status == TaskStatus.RanToCompletion)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => { IsVisible = false; });
            }
        });
    }

    [RelayCommand]
    public void Hide()
    {
        _cts?.Cancel();
        _cts = null;
        IsVisible = false;
    }
}
