/*
 * Maps each sync operation for macros, presets, preferences, device state, devices and
 * notifications onto one POST call through the injected ApiHttpClient. Every method sends a
 * relative endpoint path, a request body, the caller's token and the cancellation token, and
 * returns the task from PostAsync directly. Reads go through POST as well, and calls that need no
 * parameters send a shared empty body. The class keeps no state beyond the client, does no
 * validation, and adds no error handling of its own, so exceptions and failed responses come back
 * exactly as ApiHttpClient produces them.
 */
using RenlaNor.Common.Contracts;
using RenlaNor.Common.Sync.Contracts;

namespace RenlaNor.App.Services;

/// <summary>
/// HTTP-based implementation of <see cref="ISyncApiService"/>.
/// Delegates all calls to <see cref="ApiHttpClient"/>.
/// </summary>
public sealed class SyncApiService : ISyncApiService
{
    /// <summary>
    /// One parameterless object instance is reused as the body for every call without arguments
    /// (the list calls, preferences get, read-all and delete-all). It carries no fields, so sharing
    /// it between concurrent calls cannot leak data from one request into another.
    /// </summary>
    private static readonly object EmptyBody = new();

    /// <summary>
    /// This client is the only dependency. It does the HTTP work, so the token and cancellation
    /// token are passed to it on every call rather than stored here.
    /// </summary>
    private readonly ApiHttpClient _api;

    /// <summary>
    /// The client is stored as given, with no null check, so a missing client only fails when the
    /// first method is called.
    /// </summary>
    public SyncApiService(ApiHttpClient api)
    {
        _api = api;
    }

    // === Macro write operations ===

    public Task<MacroCreateResponse> CreateMacroAsync(
        string token, MacroCreateRequest request, CancellationToken ct = default)
        => _api.PostAsync<MacroCreateResponse>("api/macros/create", request, token, ct);

    /// <summary>
    /// The request object is forwarded unchanged. Any required fields must already be filled in by
    /// the caller.
    /// </summary>
    public Task<PresetCreateResponse> CreatePresetAsync(
        string token, PresetCreateRequest request, CancellationToken ct = default)
        => _api.PostAsync<PresetCreateResponse>("api/presets/create", request, token, ct);

    /// <summary>
    /// The update returns the same MacroCreateResponse shape as CreateMacroAsync, so callers can
    /// read both results the same way.
    /// </summary>
    public Task<MacroCreateResponse> UpdateMacroAsync(
        string token, MacroUpdateRequest request, CancellationToken ct = default)
        => _api.PostAsync<MacroCreateResponse>("api/macros/update", request, token, ct);

    /// <summary>
    /// The uid and the optional updatedAt are wrapped in a DeleteByUidRequest. A null updatedAt is
    /// passed through as null, and this method does not decide what the server does with it.
    /// </summary>
    public Task<ApiResponse> DeleteMacroAsync(
        string token, string uid, string? updatedAt, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>(
            "api/macros/delete",
            new DeleteByUidRequest { Uid = uid, UpdatedAt = updatedAt },
            token,
            ct);

    // === Preset write operations ===

    public Task<PresetCreateResponse> UpdatePresetAsync(
        string token, PresetUpdateRequest request, CancellationToken ct = default)
        => _api.PostAsync<PresetCreateResponse>("api/presets/update", request, token, ct);

    /// <summary>
    /// Builds the same DeleteByUidRequest shape as DeleteMacroAsync but posts to the preset
    /// endpoint.
    /// </summary>
    public Task<ApiResponse> DeletePresetAsync(
        string token, string uid, string? updatedAt, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>(
            "api/presets/delete",
            new DeleteByUidRequest { Uid = uid, UpdatedAt = updatedAt },
            token,
            ct);

    // === Preferences & Device State ===

    public Task<PreferencesUpdateResponse> UpdatePreferencesAsync(
        string token, Dictionary<string, object> preferences,
        string? updatedAt = null, CancellationToken ct = default)
        => _api.PostAsync<PreferencesUpdateResponse>(
            "api/preferences/update",
            new PreferencesUpdateRequest { Preferences = preferences, UpdatedAt = updatedAt },
            token, ct);

    /// <summary>
    /// A vendorId and productId pair together with the active preset uid goes into one request. For
    /// example, (vendor 1, product 2, "abc") updates the state recorded for that single device
    /// pair.
    /// </summary>
    public Task<DeviceStateUpdateResponse> UpdateDeviceStateAsync(
        string token, int vendorId, int productId, string activePresetUid,
        string? updatedAt = null, CancellationToken ct = default)
        => _api.PostAsync<DeviceStateUpdateResponse>(
            "api/devices/update",
            new DeviceStateUpdateRequest
            {
                VendorId = vendorId,
                ProductId = productId,
                ActivePresetUid = activePresetUid,
                UpdatedAt = updatedAt
            },
            token, ct);

    // === Macro read operations ===

    public Task<MacroListResponse> ListMacrosAsync(
        string token, CancellationToken ct = default)
        => _api.PostAsync<MacroListResponse>("api/macros/list", EmptyBody, token, ct);

    /// <summary>
    /// The uid goes into a UidRequest as the only field. The same request type is used by
    /// GetPresetAsync.
    /// </summary>
    public Task<MacroGetResponse> GetMacroAsync(
        string token, string uid, CancellationToken ct = default)
        => _api.PostAsync<MacroGetResponse>(
            "api/macros/get",
            new UidRequest { Uid = uid },
            token, ct);

    // === Preset read operations ===

    public Task<PresetListResponse> ListPresetsAsync(
        string token, CancellationToken ct = default)
        => _api.PostAsync<PresetListResponse>("api/presets/list", EmptyBody, token, ct);

    /// <summary>
    /// Mirrors GetMacroAsync and posts the same UidRequest shape to the preset endpoint.
    /// </summary>
    public Task<PresetGetResponse> GetPresetAsync(
        string token, string uid, CancellationToken ct = default)
        => _api.PostAsync<PresetGetResponse>(
            "api/presets/get",
            new UidRequest { Uid = uid },
            token, ct);

    // === Preferences & Device State read ===

    public Task<PreferencesGetResponse> GetPreferencesAsync(
        string token, CancellationToken ct = default)
        => _api.PostAsync<PreferencesGetResponse>(
            "api/preferences/get", EmptyBody, token, ct);

    /// <summary>
    /// The device is identified only by its vendorId and productId integers. No range check is made
    /// on either value here.
    /// </summary>
    public Task<DeviceStateGetResponse> GetDeviceStateAsync(
        string token, int vendorId, int productId, CancellationToken ct = default)
        => _api.PostAsync<DeviceStateGetResponse>(
            "api/devices/get",
            new DeviceStateGetRequest { VendorId = vendorId, ProductId = productId },
            token, ct);

    // === Device CRUD ===

    public Task<ApiResponse> AddDeviceAsync(
        string token, int vendorId, int productId, string name, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>(
            "api/devices/add",
            new DeviceAddRequest { VendorId = vendorId, ProductId = productId, Name = name },
            token, ct);

    /// <summary>
    /// Sends the shared empty body, so the result depends on the token alone.
    /// </summary>
    public Task<DeviceListResponse> ListDevicesAsync(
        string token, CancellationToken ct = default)
        => _api.PostAsync<DeviceListResponse>("api/devices/list", EmptyBody, token, ct);

    /// <summary>
    /// Uses the same vendorId and productId pair as AddDeviceAsync to name the device that should
    /// be removed.
    /// </summary>
    public Task<ApiResponse> RemoveDeviceAsync(
        string token, int vendorId, int productId, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>(
            "api/devices/remove",
            new DeviceRemoveRequest { VendorId = vendorId, ProductId = productId },
            token, ct);

    // === Notifications ===

    public Task<NotificationAddResponse> AddNotificationAsync(
        string token, NotificationAddRequest request, CancellationToken ct = default)
        => _api.PostAsync<NotificationAddResponse>("api/notifications/add", request, token, ct);

    /// <summary>
    /// Lists notifications with the shared empty body. Single-notification calls below take a long
    /// id instead of a string uid.
    /// </summary>
    public Task<NotificationListResponse> ListNotificationsAsync(
        string token, CancellationToken ct = default)
        => _api.PostAsync<NotificationListResponse>("api/notifications/list", EmptyBody, token, ct);

    /// <summary>
    /// The read, unread and delete calls all wrap the id in a NotificationIdRequest and differ only
    /// in the endpoint path.
    /// </summary>
    public Task<ApiResponse> ReadNotificationAsync(
        string token, long notificationId, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>(
            "api/notifications/read",
            new NotificationIdRequest { NotificationId = notificationId },
            token, ct);

    public Task<ApiResponse> UnreadNotificationAsync(
        string token, long notificationId, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>(
            "api/notifications/unread",
            new NotificationIdRequest { NotificationId = notificationId },
            token, ct);

    public Task<ApiResponse> DeleteNotificationAsync(
        string token, long notificationId, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>(
            "api/notifications/delete",
            new NotificationIdRequest { NotificationId = notificationId },
            token, ct);

    /// <summary>
    /// Takes no id. The shared empty body is sent, so the scope of the call comes from the token
    /// alone.
    /// </summary>
    public Task<ApiResponse> ReadAllNotificationsAsync(
        string token, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>("api/notifications/read_all", EmptyBody, token, ct);

    /// <summary>
    /// Like ReadAllNotificationsAsync, this sends the empty body and returns the generic
    /// ApiResponse.
    /// </summary>
    public Task<ApiResponse> DeleteAllNotificationsAsync(
        string token, CancellationToken ct = default)
        => _api.PostAsync<ApiResponse>("api/notifications/delete_all", EmptyBody, token, ct);
}
