namespace RenlaNor.App.Services;

/// <summary>
/// Machine error codes the customers-service Auth module returns in
/// <c>UserErrorPayload.error</c> for SigninUp endpoints (create-account,
/// login, forgot-password, update-profile, contact-us, …).
///
/// String-typed constants (not an enum) so adding a new code server-side doesn't
/// silently invalidate our mapping — unknown codes fall through to
/// <see cref="AuthField.None"/> = form-level.
/// </summary>
public static class AuthErrorCodes
{
    // ── Per-field: Email ───────────────────────────────────────────────────
    public const string EmailRequired        = "EMAIL_REQUIRED";
    /// <summary>
    /// These strings must match the server's codes exactly; a changed or mistyped value still
    /// compiles and simply falls through to the form-level message.
    /// </summary>
    public const string InvalidEmail         = "INVALID_EMAIL";
    public const string EmailAlreadyExists   = "EMAIL_ALREADY_EXISTS";
    public const string EmailNotFound        = "EMAIL_NOT_FOUND";
    public const string MailError            = "MAIL_ERROR";

    // ── Per-field: Password ────────────────────────────────────────────────
    public const string PasswordRequired     = "PASSWORD_REQUIRED";
    public const string PasswordTooShort     = "PASSWORD_TOO_SHORT";
    public const string PasswordNoUppercase  = "PASSWORD_NO_UPPERCASE";
    public const string PasswordNoNumber     = "PASSWORD_NO_NUMBER";
    public const string PasswordHasSpaces    = "PASSWORD_HAS_SPACES";
    public const string InvalidPassword      = "INVALID_PASSWORD";

    // ── Per-field: Nickname ────────────────────────────────────────────────
    public const string NicknameRequired     = "NICKNAME_REQUIRED";
    public const string NicknameTooShort     = "NICKNAME_TOO_SHORT";
    public const string NicknameTooLong      = "NICKNAME_TOO_LONG";
    public const string NicknameHasSpaces    = "NICKNAME_HAS_SPACES";
    public const string NicknameInvalidCharacters = "NICKNAME_INVALID_CHARACTERS";
    public const string NicknameAlreadyExists = "NICKNAME_ALREADY_EXISTS";

    // ── Per-field: Token (password-reset link) ─────────────────────────────
    public const string TokenRequired        = "TOKEN_REQUIRED";
    public const string InvalidOrExpiredToken = "INVALID_OR_EXPIRED_TOKEN";

    // ── Per-field: Avatar upload ────────────────────────────────────────────
    public const string FileTooLarge         = "FILE_TOO_LARGE";
    public const string InvalidFileType      = "INVALID_FILE_TYPE";
    public const string UploadError          = "UPLOAD_ERROR";
    /// <summary>
    /// UploadError and UploadFailed are separate codes; handling one does not cover the other.
    /// </summary>
    public const string UploadFailed         = "UPLOAD_FAILED";
    public const string AvatarRequired       = "AVATAR_REQUIRED";
    /// <summary>Malformed JSON body or missing <c>file</c> in /avatar/upload-from-url.</summary>
    public const string InvalidJson          = "INVALID_JSON";

    // ── Per-field: Contact-us form ───────────────────────────────────────────
    public const string TopicRequired        = "TOPIC_REQUIRED";
    public const string TopicTooShort        = "TOPIC_TOO_SHORT";
    public const string TopicTooLong         = "TOPIC_TOO_LONG";
    public const string MessageRequired      = "MESSAGE_REQUIRED";
    public const string MessageTooShort      = "MESSAGE_TOO_SHORT";
    public const string MessageTooLong       = "MESSAGE_TOO_LONG";
    /// <summary>
    /// Rate, daily and duplicate limits are listed with the contact-us codes but describe the whole
    /// submission rather than a single input.
    /// </summary>
    public const string RateLimitExceeded    = "RATE_LIMIT_EXCEEDED";
    public const string DailyLimitExceeded   = "DAILY_LIMIT_EXCEEDED";
    public const string DuplicateMessage     = "DUPLICATE_MESSAGE";

    // ── Per-field: Create-account ──────────────────────────────────────────
    /// <summary>User did not tick "I agree to the terms and conditions" on the Create-Account page.</summary>
    public const string TermsRequired        = "TERMS_REQUIRED";
}
