/*
 * Avalonia control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsDialogs;

internal partial class KeyAssignmentDialog : UserControl
{
    public KeyAssignmentDialog()
    {
        // Builds the markup-defined children, so they exist only after this call.
        InitializeComponent();
    }
}
