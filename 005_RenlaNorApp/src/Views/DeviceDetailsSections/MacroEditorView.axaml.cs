/*
 * Passes each key press and release to the device details view model while it records a macro, and
 * marks each key the view model accepts as handled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class MacroEditorView : UserControl
{
    public MacroEditorView()
    {
        InitializeComponent();
        // Tunnelling, so keys typed while recording are taken before the name box sees them.
        AddHandler(KeyDownEvent, (_, e) => Record(e, true), RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => Record(e, false), RoutingStrategies.Tunnel);
    }

    private void Record(KeyEventArgs e, bool isPress)
    {
        // A key stays unhandled and moves on when the view model is absent, is not recording, or
        // RecordMacroKey returns false.
        if (DataContext is DeviceDetailsViewModel { IsRecording: true } details && details.RecordMacroKey(e.Key, isPress))
            e.Handled = true;
    }
}
