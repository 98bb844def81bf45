/*
 * Keeps the nav panel in step with the view model: on each DataContext change the PropertyChanged
 * handler moves from the old model to the new one, and any property change re-reads
 * AvailableSections.
 */
using System.ComponentModel;
using RenlaNor.App.ViewModels;
using RenlaNor.App.Views.DeviceDetailsSections;

namespace RenlaNor.App.Views;

/// <summary>
/// Shows only the navigation buttons of the sections the current device offers.
/// </summary>
public partial class DeviceDetailsView
{
    private DeviceDetailsViewModel? _navVm;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_navVm is not null)
            _navVm.PropertyChanged -= OnVmPropertyChanged;
        _navVm = DataContext as DeviceDetailsViewModel;
        if (_navVm is not null)
            _navVm.PropertyChanged += OnVmPropertyChanged;
        UpdateNavButtons();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateNavButtons();

    private void UpdateNavButtons()
    {
        // With no view model the list is empty, so every nav button is hidden.
        var available = _navVm?.AvailableSections() ?? [];
        foreach (var button in NavPanel.Children.OfType<NavSectionButton>())
            button.IsVisible = available.Contains(button.Section);
    }
}
