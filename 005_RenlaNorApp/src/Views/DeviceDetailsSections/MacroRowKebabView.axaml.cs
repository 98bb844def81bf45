using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace RenlaNor.App.Views.DeviceDetailsSections;

/// <summary>
/// Kebab button for a single macro row. Its flyout holds two items
/// (Edit / Remove); each runs its bound command and then closes the flyout.
/// </summary>
internal partial class MacroRowKebabView : UserControl
{
    public MacroRowKebabView()
    {
        InitializeComponent();
    }

    private void OnMacroMenuItemClick(object? sender, RoutedEventArgs e)
    {
        // Close the hosting popup on the dispatcher rather than inline.
        var popup = (sender as Control)?.FindLogicalAncestorOfType<Avalonia.Controls.Primitives.Popup>();
        // Outside a popup there is nothing to close.
        if (popup is { })
        {
            // Click fires before the bound command executes; posting defers the close until after
            // the command has run.
            Dispatcher.UIThread.Post(popup.Close);
        }
    }
}
