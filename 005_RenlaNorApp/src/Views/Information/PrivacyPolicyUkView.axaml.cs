/*
 * Hosts the UK privacy policy view and forwards each email-link click, with its sender, to
 * LegalEmailLink.OpenFrom.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenlaNor.Common.Controls;

namespace RenlaNor.App.Views.Information;

public partial class PrivacyPolicyUkView : UserControl
{
    public PrivacyPolicyUkView()
    {
        // Loads the paired XAML markup.
        InitializeComponent();
    }

    private void OnEmailLinkClicked(object? sender, RoutedEventArgs e)
    {
        LegalEmailLink.OpenFrom(sender);
    }
}
