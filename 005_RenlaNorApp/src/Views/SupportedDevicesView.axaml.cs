/*
 * Loads the control's Avalonia markup, then binds it to its own new SupportedDevicesViewModel.
 */
using Avalonia.Controls;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views;

public partial class SupportedDevicesView : UserControl
{
    public SupportedDevicesView()
    {
        InitializeComponent();
        // Each view instance gets a separate view model, so no state is shared between views.
        DataContext = new SupportedDevicesViewModel();
    }
}
