/*
 * Avalonia user control code-behind; its constructor only loads the paired XAML layout.
 */
using Avalonia.Controls;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class SelectedButtonHeaderView : UserControl
{
    public SelectedButtonHeaderView()
    {
        InitializeComponent();
    }
}
