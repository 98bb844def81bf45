using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
/// Account settings sync: pulls the customer's macros, presets, preferences, device state and notifications into
/// local storage at sign-in, marks a new account's guest data for the push after a guest upgrade, and holds the
/// answer checks and request builders the push side (<see cref="SyncCoordinator"/>) relies on.
/// </summary>
public sealed class SettingsSyncService : ISettingsSyncService
{
    private const string OwnerKind = LocalStorageService.OwnerKindUser;

    private static readonly string[] PreferenceKeys =
    [
        SettingsRepository.PrefScrollOneScreen, SettingsRepository.PrefScrollLines, SettingsRepository.PrefDoubleClickSpeed,
        SettingsRepository.PrefSleepTimer, SettingsRepository.PrefGenericLiftOffDistance,
    ];

    private readonly ISyncApiService _syncApi;
    private readonly LocalStorageService _storage;
    private readonly UserProfile _user;
    private readonly PresetConfigurationApplier _applier;
    private readonly ILogger<SettingsSyncService> _logger;

    public SettingsSyncService(
        ISyncApiService syncApi,
        LocalStorageService storage,
        UserProfile user,
        PresetConfigurationApplier applier,
        ILogger<SettingsSyncService> logger)
    {
        _syncApi = syncApi;
        _storage = storage;
        _user = user;
        _applier = applier;
        _logger = logger;
    }

    /// <inheritdoc />
    /// <remarks>Never faulted: a failed pull is logged and ends here.</remarks>
    public Task PullTask { get; private set; } = Task.CompletedTask;

    public event Action? PullCompletedWithChanges;
    public event Action? SyncCompleted;
    public event Action? NotificationsPulled;

    public Task OnSignedInAsync(int customerId, CancellationToken ct = default)
    {
        var pull = PullAsync(customerId, ct);
        PullTask = pull;
        return pull;
    }

    /// <summary>
    /// The new account owns what the guest made (storage has moved it): its macros and presets have no server
    /// timestamp yet and are pushed as new; preferences, each device's state and the device list are marked here.
    /// </summary>
    public async Task OnGuestUpgradedAsync(int customerId, CancellationToken ct = default)
    {
        var ownerId = customerId.ToString(CultureInfo.InvariantCulture);
        await _storage.RunOnStorageAsync(() =>
        {
            foreach (var (vendorId, productId) in _storage.GetDevices(OwnerKind, ownerId).Select(SettingsBucketOf).Distinct())
            {
                _storage.MarkSyncDirty(OwnerKind, ownerId, LocalStorageService.SyncMetaDeviceStateDirty(vendorId, productId), signal: false);
                _storage.MarkSyncDirty(OwnerKind, ownerId, $"deviceroster.{vendorId}:{productId}.add", signal: false);
            }
            // The last mark signals, so one push pass carries them all.
            _storage.MarkSyncDirty(OwnerKind, ownerId, "preferences.dirty");
        });
    }

    private async Task PullAsync(int customerId, CancellationToken ct)
    {
        var token = _user.SessionToken;
        if (customerId <= 0 || string.IsNullOrEmpty(token))
            return;
        var ownerId = customerId.ToString(CultureInfo.InvariantCulture);
        try
        {
            var changed = await PullMacrosAsync(token, ownerId, ct);
            changed |= await PullPresetsAndDeviceStateAsync(token, ownerId, ct);
            changed |= await PullPreferencesAsync(token, ownerId, ct);
            var notifications = await PullNotificationsAsync(token, ownerId, ct);
            if (changed || notifications) PullCompletedWithChanges?.Invoke();
            if (notifications) NotificationsPulled?.Invoke();
            SyncCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            // PullTask must not fault: every push pass awaits it.
            _logger.LogWarning(ex, "Settings pull for customer {CustomerId} failed.", customerId);
        }
    }

    private async Task<bool> PullMacrosAsync(string token, string ownerId, CancellationToken ct)
    {
        var list = await _syncApi.ListMacrosAsync(token, ct);
        if (!ConfirmedSuccess(list) || list.Macros is null)
            return Skipped("macros/list", list);
        var stored = await _storage.RunOnStorageAsync(() =>
        {
            // A local macro with unpushed edits wins over the server copy.
            var ids = _storage.GetMacroIdsByUid(OwnerKind, ownerId);
            var dirty = _storage.GetDirtyMacros(OwnerKind, ownerId).Select(d => d.Macro.Uid).ToHashSet();
            var pulled = list.Macros.Where(m => !dirty.Contains(m.Uid)).ToList();
            foreach (var m in pulled)
                _storage.SaveMacro(OwnerKind, ownerId, m.VendorId, m.ProductId, new MacroRecord
                {
                    Id = ids.GetValueOrDefault(m.Uid), Uid = m.Uid, Name = m.Name, RepeatCount = m.RepeatCount,
                    Mode = (MacroRepeatMode)m.RepeatMode, ServerUpdatedAt = m.UpdatedAt,
                    Events = m.Events.Select(e => new MacroEventRecord { KeyCode = (byte)e.KeyCode, IsPress = e.IsPress, DelayMs = e.DelayMs }).ToList(),
                });
            return pulled.Count;
        });
        return stored > 0;
    }

    /// <summary>Presets with their configuration, then the active preset of each device they belong to.</summary>
    private async Task<bool> PullPresetsAndDeviceStateAsync(string token, string ownerId, CancellationToken ct)
    {
        var list = await _syncApi.ListPresetsAsync(token, ct);
        if (!ConfirmedSuccess(list) || list.Presets is null)
            return Skipped("presets/list", list);
        var stored = await _storage.RunOnStorageAsync(() =>
        {
            var macroIdsByUid = _storage.GetMacroIdsByUid(OwnerKind, ownerId);
            var ids = _storage.GetPresetIdsByUid(OwnerKind, ownerId);
            var dirty = _storage.GetDirtyPresets(OwnerKind, ownerId).Select(d => d.Preset.Uid).ToHashSet();
            var pulled = list.Presets.Where(p => !dirty.Contains(p.Uid)).ToList();
            foreach (var p in pulled)
            {
                var presetId = _storage.SavePreset(OwnerKind, ownerId, p.VendorId, p.ProductId, new PresetRecord
                {
                    Id = ids.GetValueOrDefault(p.Uid), Uid = p.Uid, Name = p.Name, Description = p.Description,
                    IsDefault = p.IsDefault, ServerUpdatedAt = p.UpdatedAt,
                });
                _storage.ClearPresetSnapshot(presetId);
                _applier.Apply(presetId, p.Configuration, macroIdsByUid);
            }
            return pulled.Count;
        });

        var changed = stored > 0;
        foreach (var (vendorId, productId) in list.Presets.Select(p => (p.VendorId, p.ProductId)).Distinct())
        {
            var state = await _syncApi.GetDeviceStateAsync(token, vendorId, productId, ct);
            if (!ConfirmedSuccess(state) || state.UpdatedAt is not { Length: > 0 } updatedAt)
                continue;
            changed |= await _storage.RunOnStorageAsync(() => ApplyDeviceState(ownerId, vendorId, productId, state.ActivePresetUid, updatedAt));
        }
        return changed;
    }

    /// <summary>
    /// Applies the server's active preset to the owner's devices of that kind, unless the local state has an unpushed
    /// change, and keeps the server's updated_at for the next push.
    /// </summary>
    private bool ApplyDeviceState(string ownerId, int vendorId, int productId, string? activePresetUid, string updatedAt)
    {
        var dirtyKey = LocalStorageService.SyncMetaDeviceStateDirty(vendorId, productId);
        if (_storage.GetSyncMeta(OwnerKind, ownerId, dirtyKey) != null)
            return false;
        _storage.SetSyncMeta(OwnerKind, ownerId, LocalStorageService.SyncMetaDeviceStateUpdatedAt(vendorId, productId), updatedAt);
        if (activePresetUid is null || !_storage.GetPresetIdsByUid(OwnerKind, ownerId).TryGetValue(activePresetUid, out var presetId))
            return false;
        var units = _storage.GetDevices(OwnerKind, ownerId).Where(d => SettingsBucketOf(d) == (vendorId, productId)).ToList();
        foreach (var unit in units)
            _storage.SetAppliedPreset(OwnerKind, ownerId, vendorId, productId, unit.SettingsDeviceKey, presetId);
        // Applying marks the state for a push; it came from the server, so there is nothing to push.
        _storage.RemoveSyncMeta(OwnerKind, ownerId, dirtyKey);
        return units.Count > 0;
    }

    private async Task<bool> PullPreferencesAsync(string token, string ownerId, CancellationToken ct)
    {
        var answer = await _syncApi.GetPreferencesAsync(token, ct);
        if (!ConfirmedSuccess(answer))
            return Skipped("preferences/get", answer);
        if (answer.Preferences is null || answer.UpdatedAt is not { Length: > 0 } updatedAt)
            return false;
        return await _storage.RunOnStorageAsync(() =>
        {
            if (_storage.GetSyncMeta(OwnerKind, ownerId, "preferences.dirty") != null)
                return false;
            foreach (var key in PreferenceKeys)
            {
                if (answer.Preferences.TryGetValue(key, out var value) && ToDouble(value) is { } number)
                    _storage.SetAppPreference(OwnerKind, ownerId, key, number);
            }
            _storage.SetSyncMeta(OwnerKind, ownerId, "preferences.updated_at", updatedAt);
            return true;
        });
    }

    /// <summary>Adds the server's notifications this device does not hold yet (nor has deleted); true when any was added.</summary>
    private async Task<bool> PullNotificationsAsync(string token, string ownerId, CancellationToken ct)
    {
        var list = await _syncApi.ListNotificationsAsync(token, ct);
        if (!ConfirmedSuccess(list) || list.Notifications is null)
            return Skipped("notifications/list", list);
        return await _storage.RunOnStorageAsync(() =>
        {
            var known = _storage.GetNotifications(OwnerKind, ownerId).Select(n => n.ServerId).ToHashSet();
            var added = false;
            foreach (var n in list.Notifications.Where(n => !known.Contains(n.Id)))
            {
                if (_storage.ExistsSyncTombstone(OwnerKind, ownerId, LocalStorageService.TombstoneKindNotification, n.Id.ToString(CultureInfo.InvariantCulture)))
                    continue;
                _storage.AddNotification(OwnerKind, ownerId, new NotificationRecord
                {
                    Title = n.Title, Subtitle = n.Message, Type = n.Type, IsRead = n.IsRead, ServerId = n.Id,
                    CreatedAt = DateTime.TryParse(n.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at.ToLocalTime() : DateTime.Now,
                }, schedule: false);
                added = true;
            }
            return added;
        });
    }

    private bool Skipped(string endpoint, ApiResponse answer)
    {
        _logger.LogWarning("Settings pull: {Endpoint} failed ({Code}); skipping that part.", endpoint, answer.ErrorCode);
        return false;
    }

    private static double? ToDouble(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => null,
    };

    /// <summary>True when the answer carries <paramref name="code"/> at the top level or in any of its <c>errors</c>.</summary>
    public static bool HasErrorCode(ApiResponse response, string code) =>
        response.ErrorCode == code || response.Errors?.Any(e => e?.ErrorCode == code) == true;

    /// <summary>The server answered 2xx, whatever the body.</summary>
    public static bool Succeeded(ApiResponse response) => response.StatusCode is >= 200 and < 300;

    /// <summary>A 2xx whose body parsed and says success.</summary>
    public static bool ConfirmedSuccess(ApiResponse response) => Succeeded(response) && response.Success;

    /// <summary>The create body of a macro that has not reached the server yet.</summary>
    public static MacroCreateRequest BuildMacroRequest(MacroRecord macro, int vendorId, int productId) => new()
    {
        Uid = macro.Uid, VendorId = vendorId, ProductId = productId, Name = macro.Name, RepeatCount = macro.RepeatCount,
        RepeatMode = (int)macro.Mode,
        Events = macro.Events.Select(e => new MacroEventDto { DelayMs = e.DelayMs, IsPress = e.IsPress, KeyCode = e.KeyCode }).ToList(),
    };

    /// <summary>
    /// The stored preferences as the API's map, or null when none is stored. Runs on the storage lane; each read
    /// takes the storage lock itself, so the caller must not hold it.
    /// </summary>
    public static Dictionary<string, object>? ReadPreferences(LocalStorageService storage, string ownerId)
    {
        var preferences = new Dictionary<string, object>();
        foreach (var key in PreferenceKeys)
        {
            if (storage.GetAppPreference(OwnerKind, ownerId, key) is { } value)
                preferences[key] = value;
        }
        return preferences.Count > 0 ? preferences : null;
    }

    /// <summary>The unit whose applied preset stands for the device kind: the first by device key, so every pass picks the same.</summary>
    public static (string DeviceKey, int PresetId) ChooseAppliedPresetRow(List<(string DeviceKey, int PresetId)> rows) =>
        rows.OrderBy(r => r.DeviceKey, StringComparer.Ordinal).First();

    public static bool AppliedPresetRowsDisagree(List<(string DeviceKey, int PresetId)> rows, int presetId) =>
        rows.Any(r => r.PresetId != presetId);

    /// <summary>
    /// The (vendor, product) pair a device's settings, and so its cloud state and roster mark, are kept under: its
    /// settings ids, or its own ids while those are unset (as storage marks the roster).
    /// </summary>
    public static (int VendorId, int ProductId) SettingsBucketOf(DeviceRecord device) =>
        device.SettingsVendorId > 0 && device.SettingsProductId > 0
            ? (device.SettingsVendorId, device.SettingsProductId)
            : (device.VendorId, device.ProductId);
}
