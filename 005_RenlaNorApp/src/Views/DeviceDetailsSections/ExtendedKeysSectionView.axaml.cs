using Avalonia.Controls;
using Avalonia.Input;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class ExtendedKeysSectionView : UserControl
{
    public ExtendedKeysSectionView() => InitializeComponent();

    /// <summary>
    /// Handles the editor's time-fraction event; the fraction is passed through unchanged, with no
    /// range checking here.
    /// </summary>
    private void OnTimeFractionChanged(object? sender, double fraction)
    {
        // Does nothing when the DataContext is not a DeviceDetailsViewModel.
        if (DataContext is DeviceDetailsViewModel vm)
        {
            vm.SetExtendedKeyEditorTimeFromFraction(fraction);
        }
    }
}
