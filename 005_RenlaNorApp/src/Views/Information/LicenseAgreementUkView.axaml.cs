/*
 * Avalonia user control that builds its markup when constructed and passes each email link click,
 * with its sender, to LegalEmailLink.OpenFrom.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenlaNor.Common.Controls;

namespace RenlaNor.App.Views.Information;

public partial class LicenseAgreementUkView : UserControl
{
    public LicenseAgreementUkView()
    {
        InitializeComponent();
    }

    private void OnEmailLinkClicked(object? sender, RoutedEventArgs e) =>
        LegalEmailLink.OpenFrom(sender);
}
