/*
 * Maps a legal document value to a new view in Ukrainian or English, and to the resource key of
 * its title, so the page body and heading come from the same enum value.
 */
using System;
using Avalonia.Controls;
using RenlaNor.App.Models;

namespace RenlaNor.App.Views.Information;

/// <summary>
/// Фабрика для выбора статичного контента документа юридического раздела.
/// Выбор дополнительно учитывает активный язык интерфейса.
/// </summary>
public static class LegalDocumentContent
{
    public static Control CreateView(LegalDocument document)
    {
        // Only the code "uk", in any letter case, selects Ukrainian views; every other language
        // falls back to English.
        var isUkrainian = string.Equals(
            LocalizationManager.CurrentLanguageCode,
            "uk",
            StringComparison.OrdinalIgnoreCase);

        // Any value other than the two named ones, including undefined casts, yields a privacy
        // policy view rather than throwing.
        return document switch
        {
            LegalDocument.TermsOfService => isUkrainian ? new TermsOfServiceUkView() : new TermsOfServiceEnView(),
            LegalDocument.LicenseAgreement => isUkrainian ? new LicenseAgreementUkView() : new LicenseAgreementEnView(),
            _ => isUkrainian ? new PrivacyPolicyUkView() : new PrivacyPolicyEnView()
        };
    }

    public static string TitleResourceKey(LegalDocument document)
    {
        // The key does not depend on the current language, and unmatched values fall back to
        // privacy policy, like CreateView's default.
        return document switch
        {
            LegalDocument.TermsOfService => "AgreementTermsView_Title_TermsOfService",
            LegalDocument.LicenseAgreement => "AgreementTermsView_Title_LicenseAgreement",
            _ => "AgreementTermsView_Title_PrivacyPolicy"
        };
    }
}
