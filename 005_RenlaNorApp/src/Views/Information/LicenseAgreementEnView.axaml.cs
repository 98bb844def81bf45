/*
 * Avalonia user control that loads its markup-defined content and passes each email link click,
 * with its sender, to LegalEmailLink.OpenFrom.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenlaNor.Common.Controls;

namespace RenlaNor.App.Views.Information;

public partial class LicenseAgreementEnView : UserControl
{
    public LicenseAgreementEnView()
    {
        InitializeComponent();
    }

    private void OnEmailLinkClicked(object? sender, RoutedEventArgs e)
    {
        LegalEmailLink.OpenFrom(sender);
    }
}
