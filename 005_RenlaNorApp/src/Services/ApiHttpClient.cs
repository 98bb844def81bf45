using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenlaNor.App.Services;

/// <summary>
/// JSON over HTTP to <see cref="ApiSettings.UsersApiBaseUrl"/>. Never throws on a transport fault: a request that
/// gets no usable answer comes back with <see cref="ApiResponse.IsNetworkError"/> and a <see cref="ClientErrorCodes"/>
/// code. Only the caller's own cancellation throws.
/// </summary>
public sealed class ApiHttpClient : IDisposable
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private int _tokenRejectionLatched;

    /// <summary>
    /// Raised with the rejected token when the server refuses the session token; once until
    /// <see cref="ResetTokenRejectionLatch"/> is called.
    /// </summary>
    public event Action<string>? TokenRejected;

    public ApiHttpClient(ApiSettings settings, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = RequestTimeout;
        _http.BaseAddress = new Uri(settings.UsersApiBaseUrl, UriKind.Absolute);
    }

    /// <summary>Arms <see cref="TokenRejected"/> again, for a new token.</summary>
    public void ResetTokenRejectionLatch() => Interlocked.Exchange(ref _tokenRejectionLatched, 0);

    public Task<T> PostAsync<T>(string path, object body, string? token, CancellationToken ct = default)
        where T : ApiResponse, new()
        => SendAsync<T>(path, JsonContent.Create(body, body.GetType()), token, ct);

    /// <summary>Posts one file as multipart form data under the field name "file".</summary>
    public Task<T> PostFileAsync<T>(string path, Stream file, string fileName, string contentType, string? token, CancellationToken ct = default)
        where T : ApiResponse, new()
    {
        var part = new StreamContent(file);
        part.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        var form = new MultipartFormDataContent { { part, "file", fileName } };
        return SendAsync<T>(path, form, token, ct);
    }

    /// <summary>The bytes at an absolute address (a profile's avatar), or null when they can't be had.</summary>
    public async Task<byte[]?> GetBytesAsync(string url)
    {
        try
        {
            return await _http.GetByteArrayAsync(url);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<T> SendAsync<T>(string path, HttpContent content, string? token, CancellationToken ct)
        where T : ApiResponse, new()
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        string text;
        try
        {
            response = await _http.SendAsync(request, ct);
            text = await response.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // HttpClient's own timeout.
            return new T { ErrorCode = ClientErrorCodes.Timeout, IsNetworkError = true };
        }
        catch (HttpRequestException ex)
        {
            return new T { ErrorCode = ClientErrorCodes.NetworkError, IsNetworkError = true, Message = ex.Message };
        }

        using (response)
        {
            T result;
            try
            {
                result = JsonSerializer.Deserialize<T>(text) ?? throw new JsonException("Empty body.");
            }
            catch (JsonException)
            {
                // The server answered, so this is no network error: the caller sees the status.
                result = new T { ErrorCode = ClientErrorCodes.InvalidResponse };
            }

            result.StatusCode = (int)response.StatusCode;
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                result.IsRateLimited = true;
                result.RetryAfter = response.Headers.RetryAfter switch
                {
                    { Delta: { } delta } => delta,
                    { Date: { } date } => date - DateTimeOffset.UtcNow,
                    _ => null,
                };
            }

            if (!string.IsNullOrEmpty(token)
                && (SettingsSyncService.HasErrorCode(result, AuthErrorCodes.TokenRequired)
                    || SettingsSyncService.HasErrorCode(result, AuthErrorCodes.InvalidOrExpiredToken))
                && Interlocked.Exchange(ref _tokenRejectionLatched, 1) == 0)
            {
                TokenRejected?.Invoke(token);
            }

            return result;
        }
    }

    public void Dispose() => _http.Dispose();
}
