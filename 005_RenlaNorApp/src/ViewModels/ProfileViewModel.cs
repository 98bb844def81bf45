/*
 * Keeps the UserProfile passed in matched to the server. LoadFromServerAsync fills it from the
 * profile read and fetches the avatar bytes. The nickname and e-mail editors copy a field into an
 * edit buffer and write it back to User only after UpdateProfileAsync succeeds. ClearLocalState
 * wipes the profile on sign-out. Every save sends all personal fields together, so editing one
 * field resends the rest as they stand on User. A new avatar bitmap goes out through
 * AvatarChanged, and a deletion the server accepted goes out through AccountDeleted.
 */
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;
using RenlaNor.App.Services;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// The signed-in user's profile: loads it from the server, edits nickname, e-mail and the
/// personal fields, uploads the avatar and deletes the account. It is the App's IProfileSession.
/// </summary>
public partial class ProfileViewModel : ViewModelBase, IProfileSession
{
    /// <summary>
    /// Dates go to the server in this form and are formatted with the invariant culture, so digits
    /// and separators don't follow the user's locale.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    private readonly IAuthApiService _auth;
    private readonly ApiHttpClient _http;
    private readonly ILogger<ProfileViewModel> _logger;

    /// <summary>
    /// Every change is made on this one instance and it is never replaced, so anyone holding it
    /// sees the loads, saves and the sign-out wipe.
    /// </summary>
    public UserProfile User { get; }

    public event Action? BackRequested;
    /// <summary>Raised with the picture the user chose, for the screens that show the avatar.</summary>
    public event Action<Bitmap>? AvatarChanged;
    /// <summary>Raised once the server deleted the account; the shell ends the session as log-out does.</summary>
    public event Action? AccountDeleted;

    public ProfileViewModel(IAuthApiService auth, ApiHttpClient http, UserProfile user, ILogger<ProfileViewModel> logger)
    {
        _auth = auth;
        _http = http;
        User = user;
        _logger = logger;
    }

    [ObservableProperty] private bool _isEditNicknameOpen;
    [ObservableProperty] private bool _isEditEmailOpen;
    [ObservableProperty] private bool _isNicknameFieldActive;
    [ObservableProperty] private ProfileSection? _hoveredSection;
    [ObservableProperty] private string _editNickname = string.Empty;
    [ObservableProperty] private string _editEmail = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private Bitmap? _avatarImage;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// IsSecuritySection is computed from Section, so it must be re-announced whenever Section
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSecuritySection))] private ProfileSection _section;
    [ObservableProperty] private string _deletePassword = string.Empty;

    public bool IsSecuritySection => Section == ProfileSection.Security;

    [RelayCommand] private void Back() => BackRequested?.Invoke();
    [RelayCommand] private void ActivateNicknameField() => IsNicknameFieldActive = true;
    /// <summary>
    /// Switching sections also runs CancelEdit, so an editor left open and its error message don't
    /// carry over to the other section.
    /// </summary>
    [RelayCommand] private void ShowSection(ProfileSection section) { Section = section; CancelEdit(); }

    [RelayCommand]
    private void OpenEditNickname()
    {
        // The editor starts from the saved value. The buffer reaches User only through a
        // successful save.
        EditNickname = User.DisplayName;
        ErrorMessage = null;
        IsEditNicknameOpen = true;
    }

    [RelayCommand]
    private void OpenEditEmail()
    {
        EditEmail = User.Email;
        ErrorMessage = null;
        IsEditEmailOpen = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditNicknameOpen = false;
        IsEditEmailOpen = false;
        IsNicknameFieldActive = false;
        ErrorMessage = null;
    }

    /// <summary>Checks the new nickname with the server, then saves the profile under it.</summary>
    [RelayCommand]
    private async Task SaveNicknameAsync()
    {
        // The nickname is trimmed once so the check and the save use the same string; for example,
        // "  Ann " is both checked and saved as "Ann".
        var nickname = EditNickname.Trim();
        var check = await _auth.CheckProfileNicknameAsync(User.SessionToken, nickname);
        // A refused check stops before any save and leaves the editor open with the server's
        // message.
        if (!check.Success) { ErrorMessage = ApiErrorMessages.Describe(check, "Auth_Error_Generic"); return; }
        // DisplayName changes only after the update succeeded. On failure SaveAsync has already
        // set ErrorMessage and the editor stays open.
        if (await SaveAsync(User.Email, nickname)) { User.DisplayName = nickname; CancelEdit(); }
    }

    [RelayCommand]
    private async Task SaveEmailAsync()
    {
        var email = EditEmail.Trim();
        // The new e-mail is sent together with the current nickname. User.Email is written only
        // when the server accepts it.
        if (await SaveAsync(email, User.DisplayName)) { User.Email = email; CancelEdit(); }
    }

    /// <summary>Saves the personal fields as they stand on User.</summary>
    [RelayCommand]
    private Task SaveProfileAsync() => SaveAsync(User.Email, User.DisplayName);

    /// <summary>
    /// Sends the whole profile in one update: the given e-mail and nickname plus every other field
    /// from User. It returns the server's verdict so callers know whether to commit their buffer,
    /// and a success also clears ErrorMessage.
    /// </summary>
    private async Task<bool> SaveAsync(string email, string nickname)
    {
        IsBusy = true;
        try
        {
            var result = await _auth.UpdateProfileAsync(User.SessionToken, email, nickname, User.FirstName, User.LastName,
                User.Phone, User.Country, User.DateOfBirth?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? string.Empty);
            ErrorMessage = result.Success ? null : ApiErrorMessages.Describe(result, "Auth_Error_Generic");
            return result.Success;
        }
        finally
        {
            // IsBusy is reset in finally even if the call throws; the exception then reaches the
            // caller.
            IsBusy = false;
        }
    }

    /// <summary>Deletes the account with the password typed again; a refusal shows its message.</summary>
    [RelayCommand]
    private async Task DeleteAccountAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _auth.DeleteAccountAsync(User.SessionToken, DeletePassword);
            // The password is cleared whether or not the server accepted it, so a retry needs it
            // typed again.
            DeletePassword = string.Empty;
            if (!result.Success) { ErrorMessage = ApiErrorMessages.Describe(result, "Auth_Error_Generic"); return; }
            // User itself is not cleared here.
            AccountDeleted?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Shows the chosen picture and uploads it; the server's URL becomes the profile's avatar.</summary>
    public async Task SetAvatarFromFileAsync(string path)
    {
        try
        {
            // One stream serves both decoding and upload. After Bitmap reads it, Position goes
            // back to 0 so the upload starts at the first byte rather than where decoding left
            // off.
            await using var file = File.OpenRead(path);
            var bitmap = new Bitmap(file);
            file.Position = 0;
            // The extension is lower-cased first, so "Avatar.JPG" maps to image/jpeg. Unknown
            // extensions are sent as application/octet-stream.
            var contentType = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => "application/octet-stream",
            };
            var result = await _auth.UploadAvatarAsync(User.SessionToken, file, Path.GetFileName(path), contentType);
            if (!result.Success) { ErrorMessage = ApiErrorMessages.Describe(result, "Auth_Error_Generic"); return; }
            // The new picture is shown only once the server accepted it and returned its URL, so a
            // failed upload keeps the old avatar.
            User.AvatarUrl = result.AvatarUrl;
            AvatarImage = bitmap;
            AvatarChanged?.Invoke(bitmap);
        }
        catch (Exception ex)
        {
            // Opening, decoding or uploading can throw; the error is logged and turned into the
            // generic message instead of leaving the async call.
            _logger.LogWarning(ex, "Setting the avatar from {Path} failed.", path);
            ErrorMessage = LocalizationManager.GetString("Auth_Error_Generic");
        }
    }

    /// <summary>
    /// Reads the signed-in user's profile into User, and shows the picture at its avatar address; a failed read
    /// leaves it as it was.
    /// </summary>
    public async Task LoadFromServerAsync()
    {
        // Without a session token there is nothing to ask for, and User stays as it is.
        if (string.IsNullOrEmpty(User.SessionToken)) return;
        var profile = await _auth.GetProfileAsync(User.SessionToken);
        // A refusal and a success without data both leave User unchanged.
        if (!profile.Success || profile.Data is not { } c)
        {
            _logger.LogWarning("Profile read failed: {Error}", profile.ErrorCode ?? profile.Message);
            return;
        }
        User.CustomerId = c.CustomerId;
        User.Email = c.Email;
        User.DisplayName = c.Nickname;
        // Optional fields the server leaves null become empty strings.
        User.FirstName = c.FirstName ?? string.Empty;
        User.LastName = c.LastName ?? string.Empty;
        User.Phone = c.Telephone ?? string.Empty;
        User.Country = c.Country ?? string.Empty;
        User.DateOfBirth = ParseDate(c.DateBirth);
        User.JoinedDate = ParseDate(c.DateJoined);
        // An empty avatar address becomes null, so the check below treats "none" and "empty"
        // alike.
        User.AvatarUrl = string.IsNullOrEmpty(c.Avatar) ? null : c.Avatar;
        // The method stops quietly when there is no avatar URL or GetBytesAsync yields null. The
        // previous AvatarImage is kept, and the profile fields above are already written.
        if (User.AvatarUrl is not { } url || await _http.GetBytesAsync(url) is not { } bytes) return;
        try
        {
            // Bytes that don't decode are only logged. The fields already copied into User stay.
            var bitmap = new Bitmap(new MemoryStream(bytes));
            AvatarImage = bitmap;
            AvatarChanged?.Invoke(bitmap);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The avatar at {Url} could not be shown.", url);
        }
    }

    /// <summary>
    /// When the text has at least ten characters only the first ten are parsed, so a
    /// yyyy-MM-ddTHH:mm:ss value yields its date part. Shorter text is parsed whole, and null or
    /// unparsable text gives null.
    /// </summary>
    private static DateOnly? ParseDate(string? text) =>
        DateOnly.TryParse(text?.Length >= 10 ? text[..10] : text, CultureInfo.InvariantCulture, out var date) ? date : null;

    /// <summary>Forgets the signed-in user locally (sign-out).</summary>
    public void ClearLocalState()
    {
        // Every User field returns to its empty value, including the token and its expiry. The
        // screen goes back to the Account section with its editors closed.
        User.CustomerId = 0;
        User.DisplayName = string.Empty;
        User.FirstName = string.Empty;
        User.LastName = string.Empty;
        User.DateOfBirth = null;
        User.Phone = string.Empty;
        User.Country = string.Empty;
        User.Email = string.Empty;
        User.JoinedDate = null;
        User.SessionToken = string.Empty;
        User.SessionTokenExpiresAt = null;
        User.AvatarUrl = null;
        AvatarImage = null;
        Section = ProfileSection.Account;
        CancelEdit();
    }
}
