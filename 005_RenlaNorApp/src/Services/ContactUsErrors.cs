namespace RenlaNor.App.Services;

/// <summary>
///     Resolves a <c>customer.contact_us</c> failure to a localization key, so the contact-us dialog shows a
///     specific inline message.
/// </summary>
/// <remarks>
///     A throttled customer is told to wait rather than retry, and one whose form would not validate is pointed
///     at the field rather than shown the generic failure.
/// </remarks>
internal static class ContactUsErrors
{
    public static string ResolveKey(ApiResponse response)
    {
        // Checked first, so a transport failure always shows the generic send failure whatever
        // codes it carries.
        if (response.IsNetworkError)
        {
            return "ContactUs_SendFailed";
        }

        // Throttling is recognized from either the flag or the code, and it outranks every later
        // code in the response.
        if (response.IsRateLimited || Has(response, "RATE_LIMIT_EXCEEDED"))
        {
            return "ContactUs_Error_RateLimited";
        }

        if (Has(response, "DAILY_LIMIT_EXCEEDED"))
        {
            return "ContactUs_Error_DailyLimit";
        }

        if (Has(response, "DUPLICATE_MESSAGE"))
        {
            return "ContactUs_Error_Duplicate";
        }

        if (Has(response, "MAIL_ERROR"))
        {
            return "ContactUs_Error_MailError";
        }

        if (Has(response, "EMAIL_REQUIRED") || Has(response, "INVALID_EMAIL"))
        {
            return "ContactUs_Error_InvalidEmail";
        }

        if (Has(response, "TOPIC_REQUIRED") || Has(response, "TOPIC_TOO_SHORT") || Has(response, "TOPIC_TOO_LONG"))
        {
            return "ContactUs_Error_TopicLength";
        }

        if (Has(response, "MESSAGE_REQUIRED") || Has(response, "MESSAGE_TOO_SHORT") || Has(response, "MESSAGE_TOO_LONG"))
        {
            return "ContactUs_Error_MessageLength";
        }

        // Unrecognized or absent codes land on the same key as a network failure.
        return "ContactUs_SendFailed";
    }

    private static bool Has(ApiResponse response, string code) => SettingsSyncService.HasErrorCode(response, code);
}
