namespace RenlaNor.App.Services;

/// <summary>
///     Resolves a <c>customer.forgotten_password</c> failure to the message shown on the recovery form.
/// </summary>
/// <remarks>
///     Here the address is something the user just typed, and <c>EMAIL_NOT_FOUND</c> gets its own message so the
///     form can tell it apart from a delivery failure.
/// </remarks>
internal static class ForgottenPasswordErrors
{
    /// <summary><c>(keepFormVisible, message)</c>.</summary>
    public static (bool KeepFormVisible, string Message) Resolve(ApiResponse response)
    {
        switch (RecognizedCode(response))
        {
            // Address validation failures keep the form up with no message.
            case "EMAIL_REQUIRED":
            case "INVALID_EMAIL":
                // True keeps the form up; the empty message leaves the field's own validation to
                // speak.
                return (true, string.Empty);

            case "EMAIL_NOT_FOUND":
                // The form closes and the not-found message is shown instead of the generic one.
                return (false, LocalizationManager.GetString("WelcomeView_Forgot_Error_NotFound"));

            case "MAIL_ERROR":
                return (false, LocalizationManager.GetString("WelcomeView_Forgot_Error_Mail"));

            default:
                return (false, LocalizationManager.GetString("WelcomeView_Forgot_Error_Generic"));
        }
    }

    private static string? RecognizedCode(ApiResponse response)
    {
        // A handled top-level code wins. Otherwise the first handled code in the list is used.
        if (IsHandled(response.ErrorCode))
        {
            return response.ErrorCode;
        }

        if (response.Errors != null)
        {
            foreach (var error in response.Errors)
            {
                // Null entries are skipped. The ! below is covered because IsHandled never accepts
                // a null code.
                if (IsHandled(error?.ErrorCode))
                {
                    return error!.ErrorCode;
                }
            }
        }

        // No handled code was found. The raw code is returned only so the switch reaches its
        // generic default.
        return response.ErrorCode ?? response.Errors?.FirstOrDefault()?.ErrorCode;
    }

    private static bool IsHandled(string? code) => code == "EMAIL_REQUIRED"
                                                || code == "INVALID_EMAIL"
                                                || code == "EMAIL_NOT_FOUND"
                                                || code == "MAIL_ERROR";
}
