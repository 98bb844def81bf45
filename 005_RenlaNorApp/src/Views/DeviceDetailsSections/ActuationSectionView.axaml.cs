using Avalonia.Controls;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class ActuationSectionView : UserControl
{
    public ActuationSectionView()
    {
        InitializeComponent();
    }

    /// <summary>A slider's place (0..1) goes to the actuation field its Tag names.</summary>
    private void OnFractionChanged(object? sender, double fraction)
    {
        if (DataContext is DeviceDetailsViewModel vm && sender is Control { Tag: string field })
        {
            vm.SetActuationFromFraction(field, fraction);
        }
    }
}
