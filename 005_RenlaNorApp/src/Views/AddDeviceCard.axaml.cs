/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;

namespace RenlaNor.App.Views;

public partial class AddDeviceCard : UserControl
{
    public AddDeviceCard() => InitializeComponent();
}
