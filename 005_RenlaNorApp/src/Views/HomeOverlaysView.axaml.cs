/*
 * Code-behind for Home's overlays; it only loads its markup.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views;

public partial class HomeOverlaysView : UserControl
{
    public HomeOverlaysView() => InitializeComponent();
}
