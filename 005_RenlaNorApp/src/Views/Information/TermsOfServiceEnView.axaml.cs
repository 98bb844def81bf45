/*
 * Loads the view's markup on construction and hands email link clicks to the shared LegalEmailLink
 * helper.
 */
using Avalonia.Controls;
using RenlaNor.Common.Controls;

namespace RenlaNor.App.Views.Information;

/// <summary>English Terms of Service content view.</summary>
public partial class TermsOfServiceEnView : UserControl
{
    public TermsOfServiceEnView() => InitializeComponent();

    /// <summary>
    /// Only the sender is passed on; the event arguments go unused.
    /// </summary>
    private void OnEmailLinkClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        LegalEmailLink.OpenFrom(sender);
}
