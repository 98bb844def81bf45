/*
 * Declares the asynchronous calls the app makes to the account sync API: macro and preset writes,
 * reads of macros, presets, preferences and per-device state, the supported-device list, and the
 * notification inbox. Every call takes the account token string first and an optional cancellation
 * token last, and returns a task of a typed response. Macros and presets are addressed by a string
 * uid, device state and supported devices by a vendor and product id pair, and notifications by a
 * long id. Deletes and the preferences and device-state updates also accept an optional updatedAt
 * string.
 */
namespace RenlaNor.App.Services;

/// <summary>
/// Drives the sync API on the user's account: macros, presets, preferences,
/// per-device state, the supported-device list and the notification inbox.
/// </summary>
public interface ISyncApiService
{
    // --- Schema shape: macros ---
    Task<MacroCreateResponse> CreateMacroAsync(
        string token, MacroCreateRequest request, CancellationToken ct = default);

    /// <summary>
    /// Update returns the same response type as create, so both results can be handled alike.
    /// </summary>
    Task<MacroCreateResponse> UpdateMacroAsync(
        string token, MacroUpdateRequest request, CancellationToken ct = default);

    /// <summary>
    /// Delete needs only the uid and an optional updatedAt, not a full request, and yields the
    /// plain ApiResponse.
    /// </summary>
    Task<ApiResponse> DeleteMacroAsync(
        string token, string uid, string? updatedAt, CancellationToken ct = default);

    // --- Schema shape: presets ---
    Task<PresetCreateResponse> CreatePresetAsync(
        string token, PresetCreateRequest request, CancellationToken ct = default);

    Task<PresetCreateResponse> UpdatePresetAsync(
        string token, PresetUpdateRequest request, CancellationToken ct = default);

    Task<ApiResponse> DeletePresetAsync(
        string token, string uid, string? updatedAt, CancellationToken ct = default);

    // --- Reads: macros + presets + preferences + per-model device state ---
    Task<MacroListResponse> ListMacrosAsync(
        string token, CancellationToken ct = default);

    /// <summary>
    /// Fetches one macro by the same uid string used by update and delete.
    /// </summary>
    Task<MacroGetResponse> GetMacroAsync(
        string token, string uid, CancellationToken ct = default);

    Task<PresetListResponse> ListPresetsAsync(
        string token, CancellationToken ct = default);

    Task<PresetGetResponse> GetPresetAsync(
        string token, string uid, CancellationToken ct = default);

    /// <summary>
    /// Global preferences row, with an optional <paramref name="updatedAt"/>.
    /// </summary>
    Task<PreferencesUpdateResponse> UpdatePreferencesAsync(
        string token,
        Dictionary<string, object> preferences,
        string? updatedAt = null,
        CancellationToken ct = default);

    /// <summary>
    /// Per-device cloud row. The "active preset" pointer is updated by passing
    /// <paramref name="activePresetUid"/> here.
    /// </summary>
    Task<DeviceStateUpdateResponse> UpdateDeviceStateAsync(
        string token,
        int vendorId,
        int productId,
        string activePresetUid,
        string? updatedAt = null,
        CancellationToken ct = default);

    /// <summary>
    /// Reads the global preferences row that UpdatePreferencesAsync writes.
    /// </summary>
    Task<PreferencesGetResponse> GetPreferencesAsync(
        string token, CancellationToken ct = default);

    /// <summary>
    /// Reads the row for one vendor and product id pair, the same key UpdateDeviceStateAsync writes
    /// to.
    /// </summary>
    Task<DeviceStateGetResponse> GetDeviceStateAsync(
        string token, int vendorId, int productId, CancellationToken ct = default);

    // --- Supported devices ---
    Task<ApiResponse> AddDeviceAsync(
        string token, int vendorId, int productId, string name,
        CancellationToken ct = default);

    Task<DeviceListResponse> ListDevicesAsync(
        string token, CancellationToken ct = default);

    /// <summary>
    /// Removal is keyed by vendor and product ids only, without the name given to AddDeviceAsync.
    /// </summary>
    Task<ApiResponse> RemoveDeviceAsync(
        string token, int vendorId, int productId,
        CancellationToken ct = default);

    // --- Notification inbox ---
    Task<NotificationAddResponse> AddNotificationAsync(
        string token, NotificationAddRequest request,
        CancellationToken ct = default);

    Task<NotificationListResponse> ListNotificationsAsync(
        string token, CancellationToken ct = default);

    /// <summary>
    /// Acts on a single notification by its long id, as do the unread and delete calls below.
    /// </summary>
    Task<ApiResponse> ReadNotificationAsync(
        string token, long notificationId, CancellationToken ct = default);

    Task<ApiResponse> UnreadNotificationAsync(
        string token, long notificationId, CancellationToken ct = default);

    Task<ApiResponse> DeleteNotificationAsync(
        string token, long notificationId, CancellationToken ct = default);

    /// <summary>
    /// Covers the whole inbox, so no notification id is passed.
    /// </summary>
    Task<ApiResponse> ReadAllNotificationsAsync(
        string token, CancellationToken ct = default);

    Task<ApiResponse> DeleteAllNotificationsAsync(
        string token, CancellationToken ct = default);
}
