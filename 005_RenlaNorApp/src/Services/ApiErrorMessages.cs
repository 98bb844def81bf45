using System.Reflection;

namespace RenlaNor.App.Services;

/// <summary>
/// Turns the codes of a failed account answer into the field each belongs to and its localized text (key
/// <c>Auth_Error_{CODE}</c>). Codes the App does not know are left to the caller's fallback text.
/// </summary>
public static class ApiErrorMessages
{
    private const string KeyPrefix = "Auth_Error_";

    /// <summary>Every code named in <see cref="AuthErrorCodes"/> and <see cref="ClientErrorCodes"/>.</summary>
    private static readonly HashSet<string> KnownCodes = typeof(AuthErrorCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Concat(typeof(ClientErrorCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        .Select(f => (string)f.GetRawConstantValue()!)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>One entry per known code of the answer, top-level code first, each code once.</summary>
    public static IEnumerable<(AuthField Field, string Message)> ResolveAll(ApiResponse response) =>
        Codes(response)
            .Where(KnownCodes.Contains)
            .Select(code => (FieldOf(code), LocalizationManager.GetString(KeyPrefix + code)));

    /// <summary>The text of the answer's first known code, else the text under <paramref name="fallbackKey"/>.</summary>
    public static string Describe(ApiResponse response, string fallbackKey)
    {
        var code = Codes(response).FirstOrDefault(KnownCodes.Contains);
        return LocalizationManager.GetString(code is null ? fallbackKey : KeyPrefix + code);
    }

    private static IEnumerable<string> Codes(ApiResponse response) =>
        new[] { response.ErrorCode }
            .Concat(response.Errors?.Select(e => e?.ErrorCode) ?? Enumerable.Empty<string?>())
            .OfType<string>()
            .Distinct(StringComparer.Ordinal);

    private static AuthField FieldOf(string code) => code switch
    {
        AuthErrorCodes.EmailRequired or AuthErrorCodes.InvalidEmail
            or AuthErrorCodes.EmailAlreadyExists or AuthErrorCodes.EmailNotFound => AuthField.Email,
        AuthErrorCodes.InvalidPassword => AuthField.Password,
        AuthErrorCodes.TermsRequired => AuthField.Terms,
        _ when code.StartsWith("PASSWORD_", StringComparison.Ordinal) => AuthField.Password,
        _ when code.StartsWith("NICKNAME_", StringComparison.Ordinal) => AuthField.Nickname,
        _ => AuthField.None,
    };
}
