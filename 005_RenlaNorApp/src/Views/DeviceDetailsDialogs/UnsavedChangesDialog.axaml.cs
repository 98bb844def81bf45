/*
 * Avalonia user control code-behind whose constructor just loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsDialogs;

internal partial class UnsavedChangesDialog : UserControl
{
    public UnsavedChangesDialog()
        => InitializeComponent();
}
