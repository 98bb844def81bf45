/*
 * Avalonia user control for a new-preset dialog; the constructor only loads its markup-defined
 * layout.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsDialogs;

internal partial class NewPresetDialog : UserControl
{
    public NewPresetDialog()
    {
        InitializeComponent();
    }
}
