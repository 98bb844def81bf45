using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsDialogs;

internal partial class DeleteMacroDialog : UserControl
{
    public DeleteMacroDialog() => InitializeComponent();
}
