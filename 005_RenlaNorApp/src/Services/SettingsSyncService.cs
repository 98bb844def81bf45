namespace RenlaNor.App.Services;

/// <summary>
/// Account settings sync: the answer checks the push side (<see cref="SyncCoordinator"/>) relies on.
/// </summary>
public sealed class SettingsSyncService
{
    /// <summary>True when the answer carries <paramref name="code"/> at the top level or in any of its <c>errors</c>.</summary>
    public static bool HasErrorCode(ApiResponse response, string code) =>
        response.ErrorCode == code || response.Errors?.Any(e => e?.ErrorCode == code) == true;

    /// <summary>The server answered 2xx, whatever the body.</summary>
    public static bool Succeeded(ApiResponse response) => response.StatusCode is >= 200 and < 300;

    /// <summary>A 2xx whose body parsed and says success.</summary>
    public static bool ConfirmedSuccess(ApiResponse response) => Succeeded(response) && response.Success;
}
