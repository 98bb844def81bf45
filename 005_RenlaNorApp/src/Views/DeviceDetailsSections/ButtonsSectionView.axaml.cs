/*
 * Scrolls the checked option radio button into view whenever the bound view model raises its
 * scroll request.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class ButtonsSectionView : UserControl
{
    private DeviceDetailsViewModel? _vm;

    public ButtonsSectionView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unhooks the previous view model first, so a replaced DataContext no longer triggers
        // scrolls here and the handler is never attached twice.
        if (_vm is not null)
            _vm.ScrollToAssignedRequested -= OnScrollToAssignedRequested;

        _vm = DataContext as DeviceDetailsViewModel;

        if (_vm is not null)
            _vm.ScrollToAssignedRequested += OnScrollToAssignedRequested;
    }

    private void OnScrollToAssignedRequested()
    {
        // Background priority lets pending layout and binding work run before the search.
        Dispatcher.UIThread.Post(() =>
        {
            var checked_radio = this.GetVisualDescendants()
                .OfType<RadioButton>()
                .FirstOrDefault(r => r.Classes.Contains("buttonsOptionRadio") && r.IsChecked == true);

            // When no checked radio with that class exists, nothing scrolls.
            checked_radio?.BringIntoView();
        }, DispatcherPriority.Background);
    }
}
