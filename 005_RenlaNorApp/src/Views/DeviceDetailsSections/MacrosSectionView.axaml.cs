/*
 * Code-behind for an Avalonia user control whose constructor just loads its paired XAML layout.
 */
using RenlaNor.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class MacrosSectionView : UserControl
{
    public MacrosSectionView()
    {
        InitializeComponent();
    }
}
