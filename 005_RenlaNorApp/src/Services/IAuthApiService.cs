/*
 * Declares the calls the app makes to the customers-service Auth module: availability checks,
 * registration, login, password reset, contact-us, profile and avatar changes, account deletion
 * and logout. Calls made after sign-in take a token string, pre-sign-in calls take none, and
 * ContactUsAsync takes an optional one. Results come back as ApiResponse, typed with CustomerDto
 * where a customer is returned, except avatar upload, which has its own response type.
 */
namespace RenlaNor.App.Services;

public interface IAuthApiService
{
    Task<ApiResponse> CheckEmailAsync(string email, string password);
    Task<ApiResponse> CheckNicknameAsync(string nickname);
    /// <summary>
    /// TermsRequired in AuthErrorCodes is the server code for an unticked terms box.
    /// </summary>
    Task<ApiResponse<CustomerDto>> RegisterAsync(string email, string password, string nickname, bool agreeTerms, bool agreeNewsletter);
    Task<ApiResponse<CustomerDto>> LoginAsync(string email, string password);
    Task<ApiResponse> ForgottenPasswordAsync(string email);

    /// <summary>Customer contact-us path.</summary>
    Task<ApiResponse> ContactUsAsync(string email, string topic, string message, string? token, CancellationToken ct = default);

    Task<ApiResponse<CustomerDto>> GetProfileAsync(string token);

    Task<ApiResponse> UpdateProfileAsync(string token, string email, string nickname, string firstName, string lastName, string telephone, string country, string dateBirth);

    Task<AvatarUploadResponse> UploadAvatarAsync(string token, Stream fileStream, string fileName, string contentType);

    Task<ApiResponse> CheckProfileNicknameAsync(string token, string nickname);

    Task<ApiResponse> DeleteAccountAsync(string token, string password);
    Task<ApiResponse> LogoutAsync(string token);
}
