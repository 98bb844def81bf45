/*
 * Avalonia user control for the presets section, defined by XAML markup.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class PresetsSectionView : UserControl
{
    /// <summary>
    /// Loads the paired XAML layout when the control is created.
    /// </summary>
    public PresetsSectionView() => InitializeComponent();
}
