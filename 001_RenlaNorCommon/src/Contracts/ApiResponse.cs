using System.Text.Json.Serialization;

namespace RenlaNor.Common.Contracts;

/// <summary>
/// Envelope of every account/sync API answer: <c>{"success", "error", "message", "errors"}</c>.
/// The client-side members (status, network error, rate limit) are filled by the HTTP client,
/// never read from the body.
/// </summary>
public class ApiResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }

    /// <summary>Machine code of the failure (server code or a <c>CLIENT_…</c> code).</summary>
    [JsonPropertyName("error")] public string? ErrorCode { get; set; }

    [JsonPropertyName("message")] public string? Message { get; set; }

    /// <summary>Per-field failures when the server reports more than one.</summary>
    [JsonPropertyName("errors")] public List<ApiError>? Errors { get; set; }

    /// <summary>HTTP status of the answer; 0 when no answer arrived.</summary>
    [JsonIgnore] public int StatusCode { get; set; }

    /// <summary>The request never produced a usable answer (no connection, timeout).</summary>
    [JsonIgnore] public bool IsNetworkError { get; set; }

    /// <summary>HTTP 429.</summary>
    [JsonIgnore] public bool IsRateLimited { get; set; }

    /// <summary>The server's Retry-After, when it sent one.</summary>
    [JsonIgnore] public TimeSpan? RetryAfter { get; set; }
}

/// <summary>One item of <see cref="ApiResponse.Errors"/>.</summary>
public sealed class ApiError
{
    [JsonPropertyName("field")] public string? Field { get; set; }

    [JsonPropertyName("error")] public string? ErrorCode { get; set; }

    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>Answer carrying a payload in <c>data</c>; sign-in answers also carry the token.</summary>
public class ApiResponse<T> : ApiResponse
{
    [JsonPropertyName("data")] public T? Data { get; set; }

    [JsonPropertyName("token")] public string? Token { get; set; }

    /// <summary>Token lifetime in days; null when the server sends none.</summary>
    [JsonPropertyName("token_expires_in_days")] public int? TokenExpiresInDays { get; set; }
}

/// <summary>Answer of the avatar upload: where the stored picture is served.</summary>
public sealed class AvatarUploadResponse : ApiResponse
{
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
}
