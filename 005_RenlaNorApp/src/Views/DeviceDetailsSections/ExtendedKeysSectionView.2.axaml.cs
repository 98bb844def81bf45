namespace RenlaNor.App.Views.DeviceDetailsSections;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

internal partial class ExtendedKeysSectionView : UserControl
{
    public ExtendedKeysSectionView()
    {
        // Loads the paired .axaml markup; without it the view stays empty.
        InitializeComponent();
    }
}
