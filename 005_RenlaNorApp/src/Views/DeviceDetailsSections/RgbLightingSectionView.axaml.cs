/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class RgbLightingSectionView : UserControl
{
    public RgbLightingSectionView()
    {
        // Builds the child controls from the markup.
        InitializeComponent();
    }
}
