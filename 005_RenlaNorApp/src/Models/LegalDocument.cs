namespace RenlaNor.App.Models;

/// <summary>The legal documents the App shows (Information tabs, sign-up agreement links).</summary>
public enum LegalDocument
{
    PrivacyPolicy,
    TermsOfService,
    LicenseAgreement
}
