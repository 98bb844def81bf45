using Avalonia.Controls;
using Avalonia.Interactivity;
using RenlaNor.Common.Controls;

namespace RenlaNor.App.Views.Information;

/// <summary>
/// View for the Privacy Policy information page in English (Information section).
/// </summary>
public partial class PrivacyPolicyEnView : UserControl
{
    public PrivacyPolicyEnView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both support e-mail buttons in the markup share this handler and arrive here as the sender.
    /// </summary>
    private void OnEmailLinkClicked(object? sender, RoutedEventArgs e)
        => LegalEmailLink.OpenFrom(sender);
}
