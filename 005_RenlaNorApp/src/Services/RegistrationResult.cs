namespace RenlaNor.App.Services;

/// <summary>Outcome of a registration attempt, as shown by the registration screen.</summary>
public sealed record RegistrationResult(bool Succeeded, ApiResponse? NicknameError, string ToastText)
{
    /// <summary>
    /// One shared success value. The positional record is immutable, so every caller can reuse it.
    /// </summary>
    public static readonly RegistrationResult Success = new(true, null, string.Empty);
}
