using Avalonia.Controls;
using Avalonia.Input;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class AudioSectionView : UserControl
{
    public AudioSectionView()
    {
        InitializeComponent();
    }

    private void OnVolumePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Grid grid) return;
        e.Pointer.Capture(grid);
        SetVolumeFromPointer(grid, e.GetPosition(grid).X);
        e.Handled = true;
    }

    private void OnVolumePointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Grid grid || !e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
        SetVolumeFromPointer(grid, e.GetPosition(grid).X);
        e.Handled = true;
    }

    /// <summary>The slider grid's DataContext is the volume setting it drives.</summary>
    private static void SetVolumeFromPointer(Grid grid, double x)
    {
        if (grid.Bounds.Width <= 0 || grid.DataContext is not MouseSettingViewModel setting) return;
        setting.SetSliderFromPct(Math.Clamp(x / grid.Bounds.Width, 0, 1));
    }
}
