/*
 * Runs the Welcome forms against IAuthApiService. Each command validates locally first, refuses
 * while IsBusy, then awaits the server and maps its error codes onto the per-field error flags and
 * a message. A successful sign-in writes the token, its expiry and the customer's basic fields
 * into the UserProfile passed in before raising SignInSucceeded. Sign-up only checks the e-mail
 * and password and hands nickname suggestions to SignUpSucceeded. After each await the _disposed
 * flag is checked, so a late answer changes nothing. Failed sign-ins accumulate in UsedAttempts,
 * and once it reaches MaxAttempts sign-in is refused without asking the server.
 */
using System.Net.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models;
using RenlaNor.App.Services;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// The Welcome screen: sign in, the first step of sign-up (e-mail and password checked by the
/// server), guest start and the legal documents. The shell finishes a sign-in
/// (AuthSessionCoordinator.CompleteSignInStateAsync) and a sign-up (nickname, RegisterAsync).
/// </summary>
public partial class WelcomeViewModel : ViewModelBase, IDisposable
{
    /// <summary>Failed sign-ins shown in the attempts block before the server locks the account.</summary>
    public const int MaxAttempts = 10;
    /// <summary>
    /// IsStrongPassword requires at least this many characters.
    /// </summary>
    private const int MinPasswordLength = 8;

    private readonly IAuthApiService _auth;
    private readonly UserProfile _user;
    /// <summary>
    /// Set by Dispose and checked right after each server call returns.
    /// </summary>
    private bool _disposed;

    public event Action? SignInSucceeded;
    public event Action<IReadOnlyList<string>>? SignUpSucceeded;
    public event Action? GuestContinueRequested;
    public event Action<LegalDocument>? AgreementTermsRequested;

    public WelcomeViewModel(IAuthApiService auth, UserProfile user)
    {
        _auth = auth;
        _user = user;
    }

    /// <summary>
    /// Picks which of the two forms is shown.
    /// </summary>
    [ObservableProperty] private bool _isSignIn = true;
    [ObservableProperty] private string _signInEmail = string.Empty;
    [ObservableProperty] private string _signInPassword = string.Empty;
    [ObservableProperty] private string _signUpEmail = string.Empty;
    [ObservableProperty] private string _signUpPassword = string.Empty;
    [ObservableProperty] private bool _rememberMe = true;
    [ObservableProperty] private bool _agreeTerms;
    [ObservableProperty] private bool _agreeNewsletter;

    /// <summary>
    /// Each flag marks one field. The Validate commands set these flags from local checks, the
    /// async commands set them from server codes, and the Clear commands reset them.
    /// </summary>
    [ObservableProperty] private bool _signInEmailError;
    [ObservableProperty] private bool _signInCredentialsError;
    [ObservableProperty] private bool _signUpEmailError;
    [ObservableProperty] private bool _signUpPasswordError;
    /// <summary>The message under the active form, or null.</summary>
    [ObservableProperty] private string? _errorMessage;
    /// <summary>The note under the form once a password reset was sent, or null.</summary>
    [ObservableProperty] private string? _infoMessage;

    [ObservableProperty] private bool _isSignInPasswordVisible;
    [ObservableProperty] private bool _isSignUpPasswordVisible;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// AttemptsBlockVisible is derived from this count, so it is re-announced on every change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AttemptsBlockVisible))]
    private int _usedAttempts;

    public bool AttemptsBlockVisible => UsedAttempts > 0;

    /// <summary>
    /// Both messages are cleared, so text meant for one form never shows under the other.
    /// </summary>
    [RelayCommand] private void SignInTab() { IsSignIn = true; ErrorMessage = InfoMessage = null; }
    [RelayCommand] private void SignUpTab() { IsSignIn = false; ErrorMessage = InfoMessage = null; }
    [RelayCommand] private void ToggleSignInPasswordVisibility() => IsSignInPasswordVisible = !IsSignInPasswordVisible;
    [RelayCommand] private void ToggleSignUpPasswordVisibility() => IsSignUpPasswordVisible = !IsSignUpPasswordVisible;

    /// <summary>
    /// An empty field is not flagged here, so no error appears before anything is typed. The submit
    /// commands flag empty fields themselves.
    /// </summary>
    [RelayCommand] private void ValidateSignInEmail() => SignInEmailError = SignInEmail.Length > 0 && !IsEmail(SignInEmail);
    [RelayCommand] private void ValidateSignUpEmail() => SignUpEmailError = SignUpEmail.Length > 0 && !IsEmail(SignUpEmail);
    [RelayCommand] private void ValidateSignUpPassword() => SignUpPasswordError = SignUpPassword.Length > 0 && !IsStrongPassword(SignUpPassword);
    /// <summary>
    /// Editing the e-mail also clears the credentials flag, since a refused sign-in can blame
    /// either field.
    /// </summary>
    [RelayCommand] private void ClearSignInEmailError() { SignInEmailError = false; SignInCredentialsError = false; }
    [RelayCommand] private void ClearSignInPasswordError() => SignInCredentialsError = false;
    [RelayCommand] private void ClearSignUpEmailError() => SignUpEmailError = false;
    [RelayCommand] private void ClearSignUpPasswordError() => SignUpPasswordError = false;

    /// <summary>Continues without an account.</summary>
    [RelayCommand] private void GetStarted() => GuestContinueRequested?.Invoke();

    [RelayCommand]
    private void ShowTerms(LegalDocument? document) => AgreementTermsRequested?.Invoke(document ?? LegalDocument.TermsOfService);

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Validation runs first so the flags are current. A busy or exhausted form returns without
        // a message, and only empty fields get flagged.
        ValidateSignInEmail();
        if (SignInEmailError || SignInEmail.Length == 0 || SignInPassword.Length == 0 || IsBusy || UsedAttempts >= MaxAttempts)
        {
            SignInEmailError |= SignInEmail.Length == 0;
            SignInCredentialsError |= SignInPassword.Length == 0;
            return;
        }
        IsBusy = true;
        // Clears a previous password-reset note.
        InfoMessage = null;
        try
        {
            var login = await _auth.LoginAsync(SignInEmail.Trim(), SignInPassword);
            // The view has gone away, so the answer is dropped.
            if (_disposed) return;
            if (!login.Success)
            {
                // Network and rate-limit failures don't count as attempts and leave the field
                // flags as they were.
                if (login.IsNetworkError || login.IsRateLimited)
                {
                    ErrorMessage = LocalizationManager.GetString(login.IsNetworkError ? "Auth_Error_Network" : "Auth_Error_RateLimited");
                    return;
                }
                // The count is capped, so at 10 a further refusal leaves it at 10.
                UsedAttempts = Math.Min(MaxAttempts, UsedAttempts + 1);
                // Only the e-mail codes blame the e-mail field. Any other refusal marks the
                // credentials, so exactly one of the two flags ends up set.
                SignInEmailError = HasCode(login, AuthErrorCodes.InvalidEmail) || HasCode(login, AuthErrorCodes.EmailRequired);
                SignInCredentialsError = !SignInEmailError;
                ErrorMessage = ApiErrorMessages.Describe(login, "Auth_Error_Generic");
                return;
            }
            // A success resets the attempt count.
            UsedAttempts = 0;
            ErrorMessage = null;
            // A missing token is stored as an empty string.
            _user.SessionToken = login.Token ?? string.Empty;
            // With no lifetime from the server the token counts as valid for 30 days, as at sign-up.
            _user.SessionTokenExpiresAt = DateTime.UtcNow.AddDays(login.TokenExpiresInDays ?? 30);
            // The customer fields are copied only when the server returned them.
            if (login.Data is { } customer)
            {
                _user.CustomerId = customer.CustomerId;
                _user.Email = customer.Email;
                _user.DisplayName = customer.Nickname;
            }
            SignInSucceeded?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Asks the server to mail a password reset to the e-mail typed in the sign-in form.</summary>
    [RelayCommand]
    private async Task ForgotPasswordAsync()
    {
        ValidateSignInEmail();
        // A reset needs only a valid, non-empty e-mail; the password field is not checked.
        if (SignInEmailError || SignInEmail.Length == 0 || IsBusy)
        {
            SignInEmailError |= SignInEmail.Length == 0;
            return;
        }
        IsBusy = true;
        try
        {
            var result = await _auth.ForgottenPasswordAsync(SignInEmail.Trim());
            if (_disposed) return;
            // On success nothing is flagged and no error shows. On failure,
            // ForgottenPasswordErrors.Resolve decides whether to flag the e-mail field and gives
            // the message, and an empty message becomes null.
            var (keepForm, message) = result.Success ? (false, string.Empty) : ForgottenPasswordErrors.Resolve(result);
            SignInEmailError = keepForm;
            ErrorMessage = message.Length > 0 ? message : null;
            // The sent note appears only on success and is removed by a failure.
            InfoMessage = result.Success ? LocalizationManager.GetString("WelcomeView_Forgot_Sent") : null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sign-up's first step: the server checks the e-mail and password; on success the shell asks
    /// for a nickname, offered the suggestions made from the e-mail.
    /// </summary>
    [RelayCommand]
    private async Task SignUpAsync()
    {
        ValidateSignUpEmail();
        ValidateSignUpPassword();
        // Both fields are validated before the check, so both can be flagged at once.
        if (SignUpEmailError || SignUpPasswordError || SignUpEmail.Length == 0 || SignUpPassword.Length == 0 || IsBusy)
        {
            SignUpEmailError |= SignUpEmail.Length == 0;
            SignUpPasswordError |= SignUpPassword.Length == 0;
            return;
        }
        IsBusy = true;
        try
        {
            var check = await _auth.CheckEmailAsync(SignUpEmail.Trim(), SignUpPassword);
            if (_disposed) return;
            if (!check.Success)
            {
                // A network failure never flags the e-mail field. Otherwise any of the three
                // e-mail codes does.
                SignUpEmailError = check.IsNetworkError is false && (HasCode(check, AuthErrorCodes.EmailAlreadyExists)
                    || HasCode(check, AuthErrorCodes.InvalidEmail) || HasCode(check, AuthErrorCodes.EmailRequired));
                // Any code starting with PASSWORD_, or the invalid-password code, flags the
                // password. Null entries and a null list count as no match.
                SignUpPasswordError = check.Errors?.Any(e => e?.ErrorCode?.StartsWith("PASSWORD_") == true) == true
                    || HasCode(check, AuthErrorCodes.InvalidPassword);
                ErrorMessage = check.IsNetworkError ? LocalizationManager.GetString("Auth_Error_Network") : ApiErrorMessages.Describe(check, "Auth_Error_Generic");
                return;
            }
            ErrorMessage = null;
            // The untrimmed field is passed, which is harmless because the suggestion filter drops
            // spaces anyway.
            SignUpSucceeded?.Invoke(NicknameSuggestions(SignUpEmail));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Three nicknames from the e-mail's local part, letters and digits only.</summary>
    internal static IReadOnlyList<string> NicknameSuggestions(string email)
    {
        var local = new string(email.Split('@')[0].Where(char.IsLetterOrDigit).ToArray());
        // Short results get a prefix: "ab" becomes "playerab", and an empty local part becomes
        // "player".
        if (local.Length < 3) local = "player" + local;
        // Capped at 16 characters, so a suggestion is at most 16 plus three digits long.
        if (local.Length > 16) local = local[..16];
        // Next's upper bound is exclusive, so the suffixes run from 10 to 99 and from 100 to 999.
        return [local, local + Random.Shared.Next(10, 100), local + Random.Shared.Next(100, 1000)];
    }

    internal static bool IsEmail(string text) =>
        MailAddress.TryCreate(text.Trim(), out var address) && address.Address == text.Trim() && address.Host.Contains('.');

    /// <summary>The rules the server names: length, an upper-case letter, a digit, no spaces.</summary>
    internal static bool IsStrongPassword(string password) =>
        password.Length >= MinPasswordLength && password.Any(char.IsUpper) && password.Any(char.IsDigit) && !password.Any(char.IsWhiteSpace);

    /// <summary>
    /// Matches the top-level ErrorCode or any entry in Errors, skipping null entries. A null Errors
    /// list counts as no match.
    /// </summary>
    private static bool HasCode(ApiResponse response, string code) =>
        response.ErrorCode == code || response.Errors?.Any(e => e?.ErrorCode == code) == true;

    /// <summary>The view is leaving: late answers are dropped.</summary>
    public void Dispose() => _disposed = true;
}
