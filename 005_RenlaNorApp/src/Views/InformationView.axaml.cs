/*
 * Shows one of three legal documents in a scrolling area under tab buttons, marks the active tab
 * and fades out the bottom edge of the viewport. Tab clicks, language changes and
 * ResetToFirstSection all end in UpdateDocument, which reads the shared _section field. The back
 * button only raises BackRequested.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using RenlaNor.App.Models;
using RenlaNor.App.Views.Information;

namespace RenlaNor.App.Views;

public partial class InformationView : UserControl
{
  /// <summary>
  /// Height of the bottom fade, in the same units as the viewer's Bounds.
  /// </summary>
  private const double BottomFadeDepth = 40;

  private static readonly IBrush ActiveIconBrush = new SolidColorBrush(Color.Parse("#6357FF"));
  private static readonly IBrush InactiveIconBrush = new SolidColorBrush(Color.Parse("#80BEBCEA"));

  private LegalDocument _section;

  public event Action? BackRequested;

  public InformationView()
  {
    InitializeComponent();
    NavBackButton.Click += OnBackClick;
    // Rebuilds the current section on a language change without changing which section is shown.
    LocalizationManager.LanguageChanged += UpdateDocument;
    ResetToFirstSection();
    // The fade's stops depend on the viewport height, so it is rebuilt whenever the viewer is
    // resized.
    DocumentScrollViewer.SizeChanged += (_, _) => UpdateDocumentFade();
  }

  private void UpdateDocumentFade()
  {
    ScrollContentPresenter? presenter = DocumentScrollViewer.FindDescendantOfType<ScrollContentPresenter>();
    double viewportHeight = DocumentScrollViewer.Bounds.Height;
    // Skips the fade when the presenter is not yet in the visual tree, or when the viewport is no
    // taller than the fade, which would put the middle stop at or below zero.
    if (presenter is null || viewportHeight <= BottomFadeDepth)
      return;

    LinearGradientBrush fade = new()
    {
      StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
      EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
    };
    fade.GradientStops.Add(new GradientStop(Colors.White, 0));
    // For a 400-high viewport this stop sits at 1 - 40/400 = 0.9, so only the last 40 units fade
    // out.
    fade.GradientStops.Add(new GradientStop(Colors.White, 1 - BottomFadeDepth / viewportHeight));
    fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
    presenter.OpacityMask = fade;
  }

  public void ResetToFirstSection()
  {
    _section = LegalDocument.PrivacyPolicy;
    UpdateDocument();
  }

  private void OnBackClick(object? sender, RoutedEventArgs e) => BackRequested?.Invoke();

  private void OnPrivacyPolicyTabClick(object? sender, RoutedEventArgs e) => SelectSection(LegalDocument.PrivacyPolicy);
  private void OnTermsOfServiceTabClick(object? sender, RoutedEventArgs e) => SelectSection(LegalDocument.TermsOfService);
  private void OnLicenseAgreementTabClick(object? sender, RoutedEventArgs e) => SelectSection(LegalDocument.LicenseAgreement);

  private void SelectSection(LegalDocument section)
  {
    // Clicking the tab that is already active does nothing, so the scroll position is kept.
    if (_section == section)
      return;
    _section = section;
    UpdateDocument();
  }

  private void UpdateDocument()
  {
    DocumentHost.Content = LegalDocumentContent.CreateView(_section);

    PrivacyPolicyHighlight.IsVisible = _section == LegalDocument.PrivacyPolicy;
    TermsOfServiceHighlight.IsVisible = _section == LegalDocument.TermsOfService;
    LicenseAgreementHighlight.IsVisible = _section == LegalDocument.LicenseAgreement;

    // These lines read the highlight visibility set just above, so they must come after it.
    PrivacyPolicyIcon.Fill = PrivacyPolicyHighlight.IsVisible ? ActiveIconBrush : InactiveIconBrush;
    TermsOfServiceIcon.Fill = TermsOfServiceHighlight.IsVisible ? ActiveIconBrush : InactiveIconBrush;
    LicenseAgreementIcon.Fill = LicenseAgreementHighlight.IsVisible ? ActiveIconBrush : InactiveIconBrush;

    // Each newly built document starts scrolled to the top.
    DocumentScrollViewer.Offset = new Vector(0, 0);
  }
}
