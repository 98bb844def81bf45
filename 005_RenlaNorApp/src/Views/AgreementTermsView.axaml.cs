using Avalonia.Controls;
using RenlaNor.App.Models;
using RenlaNor.App.Views.Information;

namespace RenlaNor.App.Views;

/// <summary>
/// The sign-up step that shows one legal document, in the current language, under its title.
/// </summary>
public partial class AgreementTermsView : UserControl
{
    public event Action? BackRequested;

    public AgreementTermsView()
    {
        InitializeComponent();
        BackButton.Click += (_, _) => BackRequested?.Invoke();
    }

    public void Show(LegalDocument document)
    {
        TitleText.Bind(TextBlock.TextProperty, TitleText.GetResourceObservable(LegalDocumentContent.TitleResourceKey(document)));
        DocumentHost.Content = LegalDocumentContent.CreateView(document);
        DocumentScrollViewer.Offset = default;
    }
}
