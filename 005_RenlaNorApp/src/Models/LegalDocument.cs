namespace RenlaNor.App.Models;

/// <summary>
/// The legal documents the Welcome and Information screens show.
/// </summary>
public enum LegalDocument
{
    PrivacyPolicy,
    TermsOfService,
    LicenseAgreement,
}
