/*
 * Avalonia user control that loads its AXAML-defined layout when constructed.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class MacroRecorderStepsView : UserControl
{
    public MacroRecorderStepsView()
    {
        // Builds the controls declared in markup; none exist before this returns.
        InitializeComponent();
    }
}
