/*
 * Keeps the view model's hotspot canvas width in step with this control, reporting the width on
 * each resize and whenever the control becomes visible.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class DeviceImageWithHotspotsView : UserControl
{
    public DeviceImageWithHotspotsView()
    {
        InitializeComponent();
        SizeChanged += (_, e) => Report(e.NewSize.Width);
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && e.NewValue is true)
                Report(Bounds.Width);
        };
    }

    /// <summary>
    /// Does nothing when DataContext is null or not a DeviceDetailsViewModel.
    /// </summary>
    private void Report(double width)
    {
        (DataContext as ViewModels.DeviceDetailsViewModel)?.SyncHotspotCanvasWidth(width);
    }
}
