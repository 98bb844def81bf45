namespace RenlaNor.App.Services;

/// <summary>
/// Error codes for failures that happen on the CLIENT — the request never produced a usable
/// server reply (no connection, timed-out, or a 2xx/4xx body that didn't parse/decrypt).
///
/// These are emitted by the app itself, so they live in their own namespace (<c>CLIENT_…</c>)
/// and are NEVER sent to the backend. They flow through the same per-page routing as server
/// codes (<c>ApiErrorMessages</c>), and once routed they substitute into a warning dialog's
/// <c>{errorCode}</c> on the phone/help/general pages.
/// </summary>
public static class ClientErrorCodes
{
    /// <summary>No connection / DNS / connect / TLS failure — the request never reached the API.</summary>
    public const string NetworkError = "CLIENT_NETWORK_ERROR";

    /// <summary>The request exceeded the HTTP client timeout.</summary>
    public const string Timeout = "CLIENT_TIMEOUT";

    /// <summary>The server replied (2xx/4xx) but the body didn't parse or couldn't be decrypted.</summary>
    public const string InvalidResponse = "CLIENT_INVALID_RESPONSE";
}
