/*
 * Maps each account, profile and contact call to one POST path with an anonymous JSON body,
 * renaming fields to the server's names where they differ. Calls that come before sign-in pass a
 * null token, so no bearer header is sent; the rest pass the caller's token. Transport faults and
 * timeouts come back as responses with IsNetworkError instead of exceptions.
 */
namespace RenlaNor.App.Services;

/// <summary>
/// HTTP-based implementation of <see cref="IAuthApiService"/>: account, profile and contact-us calls, each a POST
/// through <see cref="ApiHttpClient"/> with the session token as a bearer where the call takes one.
/// </summary>
public sealed class AuthApiService : IAuthApiService
{
    private readonly ApiHttpClient _api;

    public AuthApiService(ApiHttpClient api)
    {
        _api = api;
    }

    public Task<ApiResponse> CheckEmailAsync(string email, string password)
        => _api.PostAsync<ApiResponse>("api/auth/check_email", new { email, password }, null);

    public Task<ApiResponse> CheckNicknameAsync(string nickname)
        => _api.PostAsync<ApiResponse>("api/auth/check_nickname", new { nickname }, null);

    /// <summary>
    /// agree_terms goes as a bool but newsletter as a number: true gives newsletter = 1, false
    /// gives 0.
    /// </summary>
    public Task<ApiResponse<CustomerDto>> RegisterAsync(string email, string password, string nickname, bool agreeTerms, bool agreeNewsletter)
        => _api.PostAsync<ApiResponse<CustomerDto>>(
            "api/auth/register",
            new { email, password, nickname, agree_terms = agreeTerms, newsletter = agreeNewsletter ? 1 : 0 },
            null);

    public Task<ApiResponse<CustomerDto>> LoginAsync(string email, string password)
        => _api.PostAsync<ApiResponse<CustomerDto>>("api/auth/login", new { email, password }, null);

    public Task<ApiResponse> ForgottenPasswordAsync(string email)
        => _api.PostAsync<ApiResponse>("api/auth/forgotten_password", new { email }, null);

    /// <summary>
    /// The token may be null, and then no Authorization header is sent. This is the only call here
    /// that passes a cancellation token, so it is the only one whose caller can cancel and get an
    /// exception.
    /// </summary>
    public Task<ApiResponse> ContactUsAsync(string email, string topic, string message, string? token, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>("api/contact_us", new { email, topic, message }, token, ct);

    /// <summary>
    /// Sends an empty JSON object; the bearer token is the only input.
    /// </summary>
    public Task<ApiResponse<CustomerDto>> GetProfileAsync(string token)
        => _api.PostAsync<ApiResponse<CustomerDto>>("api/profile/get", new { }, token);

    /// <summary>
    /// The camelCase parameters go out as firstname, lastname and date_birth; the other fields keep
    /// their names.
    /// </summary>
    public Task<ApiResponse> UpdateProfileAsync(string token, string email, string nickname, string firstName, string lastName, string telephone, string country, string dateBirth)
        => _api.PostAsync<ApiResponse>(
            "api/profile/update",
            new { email, nickname, firstname = firstName, lastname = lastName, telephone, country, date_birth = dateBirth },
            token);

    /// <summary>
    /// Multipart upload of the stream under the form field "file", with contentType as the part's
    /// content type.
    /// </summary>
    public Task<AvatarUploadResponse> UploadAvatarAsync(string token, Stream fileStream, string fileName, string contentType)
        => _api.PostFileAsync<AvatarUploadResponse>("api/profile/avatar", fileStream, fileName, contentType, token);

    /// <summary>
    /// Unlike CheckNicknameAsync, this goes to the profile path and carries the session token.
    /// </summary>
    public Task<ApiResponse> CheckProfileNicknameAsync(string token, string nickname)
        => _api.PostAsync<ApiResponse>("api/profile/check_nickname", new { nickname }, token);

    public Task<ApiResponse> DeleteAccountAsync(string token, string password)
        => _api.PostAsync<ApiResponse>("api/profile/delete", new { password }, token);

    /// <summary>
    /// The token goes in the header. A rejected token can raise ApiHttpClient.TokenRejected, as it
    /// can for any call that has one.
    /// </summary>
    public Task<ApiResponse> LogoutAsync(string token)
        => _api.PostAsync<ApiResponse>("api/auth/logout", new { }, token);
}
