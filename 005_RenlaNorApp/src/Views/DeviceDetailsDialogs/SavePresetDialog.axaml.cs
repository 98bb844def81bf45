/*
 * Code-behind for an Avalonia user control whose layout comes from XAML markup.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsDialogs;

internal partial class SavePresetDialog : UserControl
{
    public SavePresetDialog()
    {
        // Loads the XAML, so named controls exist only after this call.
        InitializeComponent();
    }
}
