/*
 * Code-behind for an Avalonia user control whose content is defined in XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class ConnectivityBarView : UserControl
{
  /// <summary>
  /// Builds the control from its XAML markup when it is created.
  /// </summary>
  public ConnectivityBarView() => InitializeComponent();
}
