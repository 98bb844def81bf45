using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RenlaNor.App.Models;
using Microsoft.Extensions.Logging;

namespace RenlaNor.App.Services;

/// <summary>
/// Pushes locally dirty sync data to the account service in one fixed phase order. Passes are
/// debounced, only one runs at a time, extra requests are folded into follow-up passes, and a rate
/// limit pauses later passes until its cooldown ends.
/// </summary>
public sealed class SyncCoordinator : IDisposable
{
    // Machine-readable API error codes the coordinator acts on.
    private const string MacroConflict = "MACRO_CONFLICT";
    private const string MacroNotFound = "MACRO_NOT_FOUND";
    private const string PresetConflict = "PRESET_CONFLICT";
    private const string PresetNotFound = "PRESET_NOT_FOUND";
    private const string DefaultPresetCannotBeDeleted = "DEFAULT_PRESET_CANNOT_BE_DELETED";
    private const string PreferencesConflict = "PREFERENCES_CONFLICT";
    private const string DeviceStateConflict = "DEVICE_STATE_CONFLICT";
    private const string ActivePresetNotFound = "ACTIVE_PRESET_NOT_FOUND";
    private const string DeviceAlreadyExists = "DEVICE_ALREADY_EXISTS";
    private const string DeviceNotFound = "DEVICE_NOT_FOUND";
    private const string NotificationNotFound = "NOTIFICATION_NOT_FOUND";

    // Notifications: title maxLength 255, type maxLength 50.
    private const int NotificationTitleMaxLength = 255;
    private const int NotificationTypeMaxLength = 50;

    /// <summary>
    /// Defaults for the public constructor. The internal overloads let other timings be supplied.
    /// </summary>
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DefaultRateLimitCooldown = TimeSpan.FromSeconds(60);
    // A misbehaving (or absent) Retry-After must never stall sync for long.
    private static readonly TimeSpan MaxRateLimitCooldown = TimeSpan.FromMinutes(5);

    private readonly ISyncApiService _syncApi;
    private readonly LocalStorageService _storage;
    private readonly UserProfile _user;
    private readonly PresetConfigurationBuilder _configurationBuilder;
    private readonly ISettingsSyncService _settingsSync;
    private readonly ILogger<SyncCoordinator> _logger;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _rateLimitCooldown;

    // All pass-scheduling state below is guarded by _gate.
    private readonly object _gate = new object();
    private readonly CancellationTokenSource _lifetimeCts = new CancellationTokenSource();
    private CancellationTokenSource? _debounceCts;
    private bool _passRunning;
    private bool _followUpRequested;
    private bool _disposed;
    private DateTimeOffset? _rateLimitedUntil;

    public SyncCoordinator(
        ISyncApiService syncApi,
        LocalStorageService storage,
        UserProfile user,
        PresetConfigurationBuilder configurationBuilder,
        ISettingsSyncService settingsSync,
        ILogger<SyncCoordinator> logger)
        : this(syncApi, storage, user, configurationBuilder, settingsSync, logger,
               DefaultDebounce, DefaultRateLimitCooldown)
    {
    }

    internal SyncCoordinator(
        ISyncApiService syncApi,
        LocalStorageService storage,
        UserProfile user,
        PresetConfigurationBuilder configurationBuilder,
        ISettingsSyncService settingsSync,
        ILogger<SyncCoordinator> logger,
        TimeSpan debounce)
        : this(syncApi, storage, user, configurationBuilder, settingsSync, logger, debounce,
               DefaultRateLimitCooldown)
    {
    }

    internal SyncCoordinator(
        ISyncApiService syncApi,
        LocalStorageService storage,
        UserProfile user,
        PresetConfigurationBuilder configurationBuilder,
        ISettingsSyncService settingsSync,
        ILogger<SyncCoordinator> logger,
        TimeSpan debounce,
        TimeSpan rateLimitCooldown)
    {
        _rateLimitCooldown = rateLimitCooldown;
        _syncApi = syncApi;
        _storage = storage;
        _user = user;
        _configurationBuilder = configurationBuilder;
        _settingsSync = settingsSync;
        _logger = logger;
        _debounce = debounce;
        // Both sources trigger a pass through the same debounce. A finished settings sync
        // therefore also schedules a push pass after the debounce.
        _storage.SyncRelevantDataChanged += Signal;
        _settingsSync.SyncCompleted += Signal;
    }

    /// <summary>
    /// The task of the currently running (or most recently started) sync pass,
    /// or null before the first one. Test-only observation point.
    /// </summary>
    internal Task? CurrentPassTask { get; private set; }

    /// <summary>
    /// Requests a sync pass: debounces a burst into one pass, or folds the
    /// request into the pass already running. Called when sync-relevant
    /// GUI-owned data changed or a sync finished.
    /// </summary>
    internal void Signal()
    {
        CancellationToken token;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Each Signal cancels the pending debounce, so a burst collapses into one pass. With a
            // 3 s debounce, signals at 0 s, 1 s and 2 s start a single pass at about 5 s.
            _debounceCts?.Cancel();
            // The old source is disposed inside the lock, after its token was cancelled. Its
            // DebounceThenStartPassAsync sees the cancellation and returns without starting a
            // pass.
            _debounceCts?.Dispose();
            var debounceCts = new CancellationTokenSource();
            _debounceCts = debounceCts;
            token = debounceCts.Token;
        }

        // Fire-and-forget is intentional. Cancellation is caught inside, and StartPass does not
        // throw past its lock.
        _ = DebounceThenStartPassAsync(token);
    }

    private async Task DebounceThenStartPassAsync(CancellationToken token)
    {
        try
        {
            // A cancelled token makes Task.Delay throw OperationCanceledException, whether it is
            // cancelled before or during the wait. This is the normal path for every superseded
            // signal.
            await Task.Delay(_debounce, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        StartPass();
    }

    /// <summary>
    /// Called only after a debounce has finished. It either starts the single pass loop or marks a
    /// follow-up for the loop already running.
    /// </summary>
    private void StartPass()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // A signal that arrives while a pass runs is not dropped. It sets a flag that makes
            // RunPassLoopAsync run one more pass, so data changed mid-pass is pushed even if its
            // phase was already done.
            if (_passRunning)
            {
                _followUpRequested = true;
                return;
            }
            // _passRunning is set under the same lock that checks it, so at most one pass loop
            // exists at a time. Every exit from the loop must reset it (in RunPassLoopAsync and
            // WaitOutRateLimitCooldownAsync).
            _passRunning = true;
            // Task.Run only schedules the loop, so starting it inside the lock does not run pass
            // code while holding _gate.
            CurrentPassTask = Task.Run(RunPassLoopAsync);
        }
    }

    /// <summary>
    /// Runs passes back to back until no follow-up or cooldown retry remains. It is the only code
    /// path that clears _passRunning after a pass.
    /// </summary>
    private async Task RunPassLoopAsync()
    {
        // One extra pass is allowed when a pass aborts on a rate-limit cooldown:
        // that pass was cut short by the limiter, not by a finished backlog, so
        // the remainder must not have to wait for the next unrelated signal.
        bool cooldownRetryUsed = false;
        while (true)
        {
            // Every iteration, including follow-ups, first waits out any cooldown set by Aborts. A
            // false result means disposal, and _passRunning was already reset there.
            if (!await WaitOutRateLimitCooldownAsync())
            {
                return;
            }

            try
            {
                // Exceptions are caught so an unexpected throw in one pass still reaches the
                // scheduling block below. Otherwise _passRunning would stay true and every later
                // signal would only set _followUpRequested.
                await RunPassAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sync pass failed.");
            }

            lock (_gate)
            {
                // Operator precedence makes this (!_followUpRequested && !cooldownRetry) ||
                // _disposed. The loop stops when disposed, or when nothing asked for another pass
                // and no cooldown retry is due. It repeats on a follow-up request, or once after a
                // rate-limit abort.
                bool cooldownRetry = _rateLimitedUntil != null && !cooldownRetryUsed;
                if (!_followUpRequested && !cooldownRetry || _disposed)
                {
                    _passRunning = false;
                    break;
                }
                // A follow-up request takes priority and does not use up the single cooldown
                // retry. The flag is set only when the rate limit alone is keeping the loop going.
                if (!_followUpRequested)
                {
                    cooldownRetryUsed = true;
                }
                _followUpRequested = false;
            }
        }
    }

    /// <summary>
    /// Runs one pass in push order: macros, macro deletions, presets, preset
    /// deletions, preferences, per-device state, the device list, then
    /// notifications. Best effort: a failed item stays dirty and is retried
    /// on the next pass.
    /// </summary>
    private async Task RunPassAsync()
    {
        // A running settings pull finishes before the pass starts, so a pull
        // never competes with a sync pass.
        await _settingsSync.PullTask;

        string? token = _user.SessionToken;
        int customerId = _user.CustomerId;
        // A non-positive customer id or an empty token means no signed-in session. The pass
        // returns quietly, and nothing is marked clean.
        if (customerId <= 0 || string.IsNullOrEmpty(token))
        {
            _logger.LogDebug("Sync pass idle: no signed-in session.");
            return;
        }
        // The invariant culture keeps the storage owner key identical whatever the UI culture is.
        string ownerId = customerId.ToString(CultureInfo.InvariantCulture);

        // Phases never interleave: a later phase's marks (e.g. a device state
        // mark a preset create writes) are read only after the earlier phase
        // has processed its responses.
        if (!await PushMacrosAsync(ownerId, token))
        {
            return;
        }
        if (!await PushMacroTombstonesAsync(ownerId, token))
        {
            return;
        }
        if (!await PushPresetsAsync(ownerId, token))
        {
            return;
        }
        if (!await PushPresetTombstonesAsync(ownerId, token))
        {
            return;
        }
        if (!await PushPreferencesAsync(ownerId, token))
        {
            return;
        }
        if (!await PushDeviceStateAsync(ownerId, token))
        {
            return;
        }
        if (!await PushDeviceRosterAsync(ownerId, token))
        {
            return;
        }
        // The notification phase has no result to check because nothing runs after it.
        await PushNotificationsAsync(ownerId, token);
    }

    /// <summary>
    /// Pushes dirty macros: new ones through macros/create (a uid clash adopts
    /// the server's updated_at and pushes one update), known ones through
    /// macros/update.
    /// </summary>
    /// <returns>False when the pass must abort (network, rate limit, invalid or
    /// expired session).</returns>
    private async Task<bool> PushMacrosAsync(string ownerId, string token)
    {
        var dirty = await _storage.RunOnStorageAsync(() => _storage.GetDirtyMacros("user", ownerId));
        if (dirty == null)
        {
            return false;
        }
        foreach (var (macro, vendorId, productId) in dirty)
        {
            // A null ServerUpdatedAt is the only test for "never created on the server". Any
            // stored value routes the macro to update.
            if (macro.ServerUpdatedAt == null)
            {
                var create = await _syncApi.CreateMacroAsync(
                    token, SettingsSyncService.BuildMacroRequest(macro, vendorId, productId));
                if (Aborts(create, "macros/create"))
                {
                    return false;
                }

                // The same uid-clash fallback as presets. The local macro is pushed as an update
                // over the server copy.
                if (SettingsSyncService.HasErrorCode(create, "MACRO_UID_ALREADY_EXISTS"))
                {
                    // The uid exists on the server: adopt its updated_at via
                    // macros/get and push one update.
                    var got = await _syncApi.GetMacroAsync(token, macro.Uid);
                    if (Aborts(got, "macros/get"))
                    {
                        return false;
                    }
                    string? adoptedUpdatedAt = got.Macro?.UpdatedAt;
                    if (adoptedUpdatedAt is not { Length: > 0 })
                    {
                        _logger.LogWarning(
                            "Sync pass: macros/get returned no updated_at for macro {Uid}; leaving it dirty.",
                            macro.Uid);
                        // continue only skips this macro. It stays dirty with no server updated_at
                        // and goes through create again next pass.
                        continue;
                    }
                    if (!await PushMacroUpdateAsync(macro, vendorId, productId, adoptedUpdatedAt, token))
                    {
                        return false;
                    }
                }
                else if (SettingsSyncService.Succeeded(create))
                {
                    await StoreMacroResultAsync(macro, create.Macro?.UpdatedAt);
                }
                else
                {
                    _logger.LogWarning(
                        "Sync pass: macros/create rejected macro {Uid}: {Message}",
                        macro.Uid, create.Message ?? create.ErrorCode);
                }
            }
            else
            {
                if (!await PushMacroUpdateAsync(
                        macro, vendorId, productId, macro.ServerUpdatedAt, token))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// macros/update for a macro against the given precondition; on
    /// MACRO_CONFLICT retries once with the server's updated_at from
    /// macros/get. Returns false only on an abort condition.
    /// </summary>
    private async Task<bool> PushMacroUpdateAsync(
        MacroRecord macro, int vendorId, int productId, string updatedAt, string token)
    {
        var response = await _syncApi.UpdateMacroAsync(
            token, BuildMacroUpdateRequest(macro, vendorId, productId, updatedAt));
        if (Aborts(response, "macros/update"))
        {
            return false;
        }

        // Exactly one conflict retry per item per pass. A second conflict waits for a
        // later pass, so two writers cannot loop each other here.
        if (SettingsSyncService.HasErrorCode(response, MacroConflict))
        {
            var current = await _syncApi.GetMacroAsync(token, macro.Uid);
            if (Aborts(current, "macros/get"))
            {
                return false;
            }
            string? retryUpdatedAt = current.Macro?.UpdatedAt;
            if (retryUpdatedAt is not { Length: > 0 })
            {
                _logger.LogWarning(
                    "Sync pass: macros/get after MACRO_CONFLICT returned no updated_at for {Uid}; leaving it dirty.",
                    macro.Uid);
                // Returning true means "do not abort". The macro stays dirty and the rest of the
                // phase continues.
                return true;
            }
            response = await _syncApi.UpdateMacroAsync(
                token, BuildMacroUpdateRequest(macro, vendorId, productId, retryUpdatedAt));
            if (Aborts(response, "macros/update"))
            {
                return false;
            }
            if (SettingsSyncService.HasErrorCode(response, MacroConflict))
            {
                _logger.LogWarning(
                    "Sync pass: macros/update conflicted twice for {Uid}; leaving it dirty.",
                    macro.Uid);
                return true;
            }
        }

        // Only a confirmed success clears the dirty mark; lock onto the echoed
        // updated_at. A 2xx body that is not recognizable success leaves the
        // macro dirty.
        if (SettingsSyncService.ConfirmedSuccess(response))
        {
            // The echoed updated_at becomes the precondition for the next update. Without it, the
            // next update would send an older updated_at, which is expected to fail with
            // MACRO_CONFLICT.
            await StoreMacroResultAsync(macro, response.Macro?.UpdatedAt);
        }
        else if (SettingsSyncService.Succeeded(response))
        {
            _logger.LogWarning(
                "Sync pass: macros/update for macro {Uid} returned an unparseable 2xx body; leaving it dirty.",
                macro.Uid);
        }
        else
        {
            _logger.LogWarning(
                "Sync pass: macros/update rejected macro {Uid}: {Message}",
                macro.Uid, response.Message ?? response.ErrorCode);
        }
        return true;
    }

    /// <summary>
    /// Stores an accepted macro round trip: lock onto the echoed updated_at
    /// when one was returned and clear the dirty mark against the captured
    /// local revision.
    /// </summary>
    private Task StoreMacroResultAsync(MacroRecord macro, string? updatedAt)
    {
        return _storage.RunOnStorageAsync(() =>
        {
            // An empty or missing echo keeps the previous server updated_at. The dirty mark is
            // still cleared.
            if (updatedAt is { Length: > 0 })
            {
                _storage.SetMacroServerUpdatedAt(macro.Id, updatedAt);
            }
            // Clearing is conditioned on the revision captured when the dirty list was read, so an
            // edit made during the round trip is meant to stay dirty.
            _storage.ClearMacroDirty(macro.Id, macro.LocalRev);
        });
    }

    private static MacroUpdateRequest BuildMacroUpdateRequest(
        MacroRecord macro, int vendorId, int productId, string updatedAt)
    {
        // Events are copied into DTOs in their stored order, and the capacity matches the source
        // count.
        var events = new System.Collections.Generic.List<MacroEventDto>(macro.Events.Count);
        foreach (var evt in macro.Events)
        {
            events.Add(new MacroEventDto
            {
                DelayMs = evt.DelayMs,
                IsPress = evt.IsPress,
                KeyCode = evt.KeyCode,
            });
        }
        return new MacroUpdateRequest
        {
            Uid = macro.Uid,
            VendorId = vendorId,
            ProductId = productId,
            Name = macro.Name,
            RepeatCount = macro.RepeatCount,
            RepeatMode = (int)macro.Mode,
            Events = events,
            UpdatedAt = updatedAt,
        };
    }

    /// <summary>
    /// Macro deletion tombstones against macros/delete: conflicts retry once
    /// with the server's updated_at, MACRO_NOT_FOUND means already deleted.
    /// </summary>
    /// <returns>False when the pass must abort.</returns>
    private async Task<bool> PushMacroTombstonesAsync(string ownerId, string token)
    {
        var tombstones = await _storage.RunOnStorageAsync(
            () => _storage.GetSyncTombstones("user", ownerId, "macro"));
        if (tombstones == null)
        {
            return false;
        }
        // Only uid and the last known updated_at are used. The updated_at is the delete
        // precondition.
        foreach (var (uid, _, _, lastUpdatedAt) in tombstones)
        {
            var response = await _syncApi.DeleteMacroAsync(token, uid, lastUpdatedAt);
            if (Aborts(response, "macros/delete"))
            {
                return false;
            }
            if (SettingsSyncService.HasErrorCode(response, MacroConflict))
            {
                var get = await _syncApi.GetMacroAsync(token, uid);
                if (Aborts(get, "macros/get"))
                {
                    return false;
                }
                string? retryUpdatedAt = get.Macro?.UpdatedAt;
                if (retryUpdatedAt is not { Length: > 0 })
                {
                    // No updated_at to retry with. A macro that is already
                    // gone after the conflicting delete is exactly what the
                    // delete wanted: the tombstone can be forgotten.
                    if (SettingsSyncService.HasErrorCode(get, MacroNotFound))
                    {
                        await RemoveTombstoneAsync(ownerId, "macro", uid);
                        continue;
                    }
                    _logger.LogWarning(
                        "Sync pass: macros/get after MACRO_CONFLICT returned no updated_at for {Uid}; keeping the tombstone.",
                        uid);
                    continue;
                }
                response = await _syncApi.DeleteMacroAsync(token, uid, retryUpdatedAt);
                if (Aborts(response, "macros/delete"))
                {
                    return false;
                }
                if (SettingsSyncService.HasErrorCode(response, MacroConflict))
                {
                    _logger.LogWarning(
                        "Sync pass: macros/delete conflicted twice for {Uid}; keeping the tombstone.",
                        uid);
                    continue;
                }
            }

            // This also covers the retried response, so a retry answering MACRO_NOT_FOUND removes
            // the tombstone.
            if (SettingsSyncService.Succeeded(response)
                || SettingsSyncService.HasErrorCode(response, MacroNotFound))
            {
                // success:true deletes, and MACRO_NOT_FOUND is already-deleted
                // - both forget the tombstone.
                await RemoveTombstoneAsync(ownerId, "macro", uid);
            }
            else
            {
                // Other rejections keep the tombstone, so it is sent again on every pass until the
                // server accepts or reports not found.
                _logger.LogWarning(
                    "Sync pass: macros/delete rejected macro {Uid}: {Message}",
                    uid, response.Message ?? response.ErrorCode);
            }
        }
        return true;
    }

    private Task RemoveTombstoneAsync(string ownerId, string kind, string uid)
    {
        return _storage.RunOnStorageAsync(() =>
            _storage.RemoveSyncTombstone("user", ownerId, kind, uid));
    }

    /// <summary>
    /// Pushes dirty presets with the configuration built from the local rows
    /// (macro references resolved to their uids). New presets go through
    /// presets/create, a uid clash adopting the server's updated_at; known
    /// ones through presets/update.
    /// </summary>
    /// <returns>False when the pass must abort (network, rate limit, invalid or
    /// expired session, or a failed configuration build).</returns>
    private async Task<bool> PushPresetsAsync(string ownerId, string token)
    {
        var dirty = await _storage.RunOnStorageAsync(
            () => _storage.GetDirtyPresets("user", ownerId));
        if (dirty == null)
        {
            return false;
        }
        // Returning early avoids loading the macro uid map when no preset needs pushing.
        if (dirty.Count == 0)
        {
            return true;
        }

        var macroIdsByUid = await _storage.RunOnStorageAsync(
            () => _storage.GetMacroIdsByUid("user", ownerId));
        if (macroIdsByUid == null)
        {
            return false;
        }
        // The storage map is inverted because the configuration builder resolves macro ids to
        // uids. If two uids share an id, the last one enumerated wins.
        var macroUidsById = new System.Collections.Generic.Dictionary<int, string>(macroIdsByUid.Count);
        foreach (var (uid, id) in macroIdsByUid)
        {
            macroUidsById[id] = uid;
        }

        foreach (var (preset, vendorId, productId) in dirty)
        {
            var configuration = await _storage.RunOnStorageAsync(
                () => _configurationBuilder.Build(preset.Id, macroUidsById));
            // A null configuration ends the whole pass, not just this preset. Later presets and
            // all later phases wait for the next pass.
            if (configuration == null)
            {
                // Build failure: the row stays dirty.
                return false;
            }

            if (preset.ServerUpdatedAt == null)
            {
                var create = await _syncApi.CreatePresetAsync(token, new PresetCreateRequest
                {
                    Uid = preset.Uid,
                    VendorId = vendorId,
                    ProductId = productId,
                    Name = preset.Name,
                    Description = preset.Description,
                    IsDefault = preset.IsDefault,
                    Configuration = configuration,
                });
                if (Aborts(create, "presets/create"))
                {
                    return false;
                }

                // Create-to-update fallback: the update is sent with the server's current
                // updated_at, so the local content overwrites what the server holds under that
                // uid.
                if (SettingsSyncService.HasErrorCode(create, "PRESET_UID_ALREADY_EXISTS"))
                {
                    // Uid taken: adopt the server's updated_at via presets/get
                    // and push one update with the same configuration.
                    var got = await _syncApi.GetPresetAsync(token, preset.Uid);
                    if (Aborts(got, "presets/get"))
                    {
                        return false;
                    }
                    string? adoptedUpdatedAt = got.Preset?.UpdatedAt;
                    if (adoptedUpdatedAt is not { Length: > 0 })
                    {
                        _logger.LogWarning(
                            "Sync pass: presets/get returned no updated_at for preset {Uid}; leaving it dirty.",
                            preset.Uid);
                        continue;
                    }
                    // The configuration built above is reused, so the fallback update does not
                    // rebuild it.
                    if (!await PushPresetUpdateAsync(
                            preset, vendorId, productId, configuration, adoptedUpdatedAt, token))
                    {
                        return false;
                    }
                }
                else if (SettingsSyncService.Succeeded(create))
                {
                    string? echoedUpdatedAt = create.Preset?.UpdatedAt;
                    await _storage.RunOnStorageAsync(() =>
                    {
                        if (echoedUpdatedAt is { Length: > 0 })
                        {
                            _storage.SetPresetServerUpdatedAt(preset.Id, echoedUpdatedAt);
                        }
                        // Dirty is cleared against the revision captured when the dirty list was
                        // read. That value is the one handed to storage for the clear.
                        _storage.ClearPresetDirty(preset.Id, preset.LocalRev);
                        // A created preset also marks the device state of its unit dirty.
                        _storage.MarkSyncDirty("user", ownerId,
                            LocalStorageService.SyncMetaDeviceStateDirty(vendorId, productId), false);
                    });
                }
                else
                {
                    _logger.LogWarning(
                        "Sync pass: presets/create rejected preset {Uid}: {Message}",
                        preset.Uid, create.Message ?? create.ErrorCode);
                }
            }
            else
            {
                if (!await PushPresetUpdateAsync(
                        preset, vendorId, productId, configuration, preset.ServerUpdatedAt, token))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// presets/update for a preset against the given precondition; on
    /// PRESET_CONFLICT retries once with the server's updated_at from
    /// presets/get, then stops. Returns false only on an abort condition.
    /// </summary>
    private async Task<bool> PushPresetUpdateAsync(
        PresetRecord preset,
        int vendorId,
        int productId,
        System.Collections.Generic.Dictionary<string, object> configuration,
        string updatedAt,
        string token)
    {
        var response = await _syncApi.UpdatePresetAsync(token,
            BuildPresetUpdateRequest(preset, vendorId, productId, configuration, updatedAt));
        if (Aborts(response, "presets/update"))
        {
            return false;
        }

        if (SettingsSyncService.HasErrorCode(response, PresetConflict))
        {
            var current = await _syncApi.GetPresetAsync(token, preset.Uid);
            if (Aborts(current, "presets/get"))
            {
                return false;
            }
            string? retryUpdatedAt = current.Preset?.UpdatedAt;
            if (retryUpdatedAt is not { Length: > 0 })
            {
                _logger.LogWarning(
                    "Sync pass: presets/get after PRESET_CONFLICT returned no updated_at for {Uid}; leaving it dirty.",
                    preset.Uid);
                return true;
            }
            response = await _syncApi.UpdatePresetAsync(token,
                BuildPresetUpdateRequest(preset, vendorId, productId, configuration, retryUpdatedAt));
            if (Aborts(response, "presets/update"))
            {
                return false;
            }
            if (SettingsSyncService.HasErrorCode(response, PresetConflict))
            {
                _logger.LogWarning(
                    "Sync pass: presets/update conflicted twice for {Uid}; leaving it dirty.",
                    preset.Uid);
                return true;
            }
        }

        // Only a confirmed success clears the dirty mark; lock onto the echoed
        // updated_at. A 2xx body that is not recognizable success leaves the
        // preset dirty.
        if (SettingsSyncService.ConfirmedSuccess(response))
        {
            string? echoedUpdatedAt = response.Preset?.UpdatedAt;
            await _storage.RunOnStorageAsync(() =>
            {
                if (echoedUpdatedAt is { Length: > 0 })
                {
                    _storage.SetPresetServerUpdatedAt(preset.Id, echoedUpdatedAt);
                }
                _storage.ClearPresetDirty(preset.Id, preset.LocalRev);
            });
        }
        else if (SettingsSyncService.Succeeded(response))
        {
            _logger.LogWarning(
                "Sync pass: presets/update for preset {Uid} returned an unparseable 2xx body; leaving it dirty.",
                preset.Uid);
        }
        else
        {
            _logger.LogWarning(
                "Sync pass: presets/update rejected preset {Uid}: {Message}",
                preset.Uid, response.Message ?? response.ErrorCode);
        }
        return true;
    }

    private static PresetUpdateRequest BuildPresetUpdateRequest(
        PresetRecord preset,
        int vendorId,
        int productId,
        System.Collections.Generic.Dictionary<string, object> configuration,
        string updatedAt)
    {
        return new PresetUpdateRequest
        {
            Uid = preset.Uid,
            VendorId = vendorId,
            ProductId = productId,
            Name = preset.Name,
            Description = preset.Description,
            IsDefault = preset.IsDefault,
            Configuration = configuration,
            UpdatedAt = updatedAt,
        };
    }

    /// <summary>
    /// Preset deletion tombstones against presets/delete: conflicts retry once
    /// with the server's updated_at, DEFAULT_PRESET_CANNOT_BE_DELETED drops the
    /// tombstone (the server keeps the preset), PRESET_NOT_FOUND means already
    /// deleted.
    /// </summary>
    /// <returns>False when the pass must abort.</returns>
    private async Task<bool> PushPresetTombstonesAsync(string ownerId, string token)
    {
        var tombstones = await _storage.RunOnStorageAsync(
            () => _storage.GetSyncTombstones("user", ownerId, "preset"));
        if (tombstones == null)
        {
            return false;
        }
        foreach (var (uid, _, _, lastUpdatedAt) in tombstones)
        {
            var response = await _syncApi.DeletePresetAsync(token, uid, lastUpdatedAt);
            if (Aborts(response, "presets/delete"))
            {
                return false;
            }
            if (SettingsSyncService.HasErrorCode(response, PresetConflict))
            {
                var get = await _syncApi.GetPresetAsync(token, uid);
                if (Aborts(get, "presets/get"))
                {
                    return false;
                }
                string? retryUpdatedAt = get.Preset?.UpdatedAt;
                if (retryUpdatedAt is not { Length: > 0 })
                {
                    // No updated_at to retry with. A preset that is already
                    // gone after the conflicting delete is exactly what the
                    // delete wanted: the tombstone can be forgotten.
                    if (SettingsSyncService.HasErrorCode(get, PresetNotFound))
                    {
                        await RemoveTombstoneAsync(ownerId, "preset", uid);
                        continue;
                    }
                    _logger.LogWarning(
                        "Sync pass: presets/get after PRESET_CONFLICT returned no updated_at for {Uid}; keeping the tombstone.",
                        uid);
                    continue;
                }
                response = await _syncApi.DeletePresetAsync(token, uid, retryUpdatedAt);
                if (Aborts(response, "presets/delete"))
                {
                    return false;
                }
                if (SettingsSyncService.HasErrorCode(response, PresetConflict))
                {
                    _logger.LogWarning(
                        "Sync pass: presets/delete conflicted twice for {Uid}; keeping the tombstone.",
                        uid);
                    continue;
                }
            }

            // Checked before success, so this refusal removes the tombstone even though the preset
            // still exists on the server.
            if (SettingsSyncService.HasErrorCode(response, DefaultPresetCannotBeDeleted))
            {
                // The server keeps default presets: forget the tombstone.
                _logger.LogWarning(
                    "Sync pass: server refused to delete preset {Uid} (DEFAULT_PRESET_CANNOT_BE_DELETED); dropping the tombstone.",
                    uid);
                await RemoveTombstoneAsync(ownerId, "preset", uid);
            }
            else if (SettingsSyncService.Succeeded(response)
                     || SettingsSyncService.HasErrorCode(response, PresetNotFound))
            {
                await RemoveTombstoneAsync(ownerId, "preset", uid);
            }
            else
            {
                _logger.LogWarning(
                    "Sync pass: presets/delete rejected preset {Uid}: {Message}",
                    uid, response.Message ?? response.ErrorCode);
            }
        }
        return true;
    }

    /// <summary>
    /// Preferences push: one row per customer, flag-gated, conflict retried
    /// once with a fresh GET. Returns false only when the pass must abort.
    /// </summary>
    private async Task<bool> PushPreferencesAsync(string ownerId, string token)
    {
        string? dirtyFlag = await _storage.RunOnStorageAsync(
            () => _storage.GetSyncMeta("user", ownerId, "preferences.dirty"));
        // A null flag means preferences are not dirty. This is not a storage failure, so the pass
        // continues.
        if (dirtyFlag == null)
        {
            return true;
        }
        // Settings and updated_at are read in one storage call, so the update's precondition
        // belongs to the same snapshot as the values sent.
        var state = await _storage.RunOnStorageAsync(() =>
            (Ok: true,
             Settings: SettingsSyncService.ReadPreferences(_storage, ownerId),
             UpdatedAt: _storage.GetSyncMeta("user", ownerId, "preferences.updated_at")));
        if (!state.Ok)
        {
            return false;
        }
        // Unresolvable settings would fail every pass, so the flag is dropped. It is removed only
        // if it still holds the value read into dirtyFlag.
        if (state.Settings == null)
        {
            // Nothing resolvable to send: drop the flag.
            await _storage.RunOnStorageAsync(() =>
                _storage.RemoveSyncMetaIfValue("user", ownerId, "preferences.dirty", dirtyFlag));
            return true;
        }

        // A null stored updated_at is passed through as the precondition.
        var response = await _syncApi.UpdatePreferencesAsync(token, state.Settings, state.UpdatedAt);
        if (Aborts(response, "preferences/update"))
        {
            return false;
        }
        if (SettingsSyncService.HasErrorCode(response, PreferencesConflict))
        {
            // One fresh GET, one retry; a second conflict waits for a later pass.
            var current = await _syncApi.GetPreferencesAsync(token);
            if (Aborts(current, "preferences/get"))
            {
                return false;
            }
            string? retryUpdatedAt = current.UpdatedAt;
            if (retryUpdatedAt is not { Length: > 0 })
            {
                _logger.LogWarning(
                    "Sync pass: preferences/get after PREFERENCES_CONFLICT returned no updated_at; retrying next pass.");
                return true;
            }
            response = await _syncApi.UpdatePreferencesAsync(token, state.Settings, retryUpdatedAt);
            if (Aborts(response, "preferences/update"))
            {
                return false;
            }
            if (SettingsSyncService.HasErrorCode(response, PreferencesConflict))
            {
                _logger.LogWarning(
                    "Sync pass: preferences/update conflicted twice; retrying next pass.");
                return true;
            }
        }

        if (SettingsSyncService.ConfirmedSuccess(response))
        {
            string? newUpdatedAt = response.UpdatedAt;
            await _storage.RunOnStorageAsync(() =>
            {
                if (newUpdatedAt is { Length: > 0 })
                {
                    _storage.SetSyncMeta("user", ownerId, "preferences.updated_at", newUpdatedAt);
                }
                // Removal is conditioned on the flag value read before the push, not on the key
                // alone.
                _storage.RemoveSyncMetaIfValue("user", ownerId, "preferences.dirty", dirtyFlag);
            });
        }
        else if (SettingsSyncService.Succeeded(response))
        {
            _logger.LogWarning(
                "Sync pass: preferences/update returned an unparseable 2xx body; leaving the dirty flag set.");
        }
        else
        {
            _logger.LogWarning(
                "Sync pass: preferences/update rejected: {Message}",
                response.Message ?? response.ErrorCode);
        }
        return true;
    }

    /// <summary>
    /// Per-device state: one devices/update per dirty (vendor_id, product_id)
    /// mark, carrying the uid of the preset applied on the chosen unit.
    /// Conflicts retry once with a fresh GET. Return false only when the pass
    /// must abort.
    /// </summary>
    private async Task<bool> PushDeviceStateAsync(string ownerId, string token)
    {
        // This phase runs after presets, so marks written by a preset create in the same pass
        // (PushPresetsAsync) are already present when these keys are read.
        var markKeys = await _storage.RunOnStorageAsync(
            () => _storage.GetSyncMetaByPrefix("user", ownerId, "devicestate."));
        if (markKeys == null)
        {
            return false;
        }
        // Keys are read once at phase start. Marks written later, including by this phase, are
        // seen on a later pass.
        foreach (var (key, dirtyGeneration) in markKeys)
        {
            // Only the .dirty mark is a push request; other keys under the
            // prefix are skipped.
            if (!key.EndsWith(".dirty", StringComparison.Ordinal))
            {
                continue;
            }
            if (!TryParseVidPidKey(key, "devicestate.", ".dirty", out int vendorId, out int productId))
            {
                _logger.LogWarning("Sync pass: unrecognized sync_meta key '{Key}'; skipping.", key);
                continue;
            }

            string updatedAtKey =
                LocalStorageService.SyncMetaDeviceStateUpdatedAt(vendorId, productId);
            var bucketState = await _storage.RunOnStorageAsync(() =>
                (Rows: _storage.GetAppliedPresets("user", ownerId, vendorId, productId),
                 Presets: _storage.GetPresets("user", ownerId, vendorId, productId),
                 UpdatedAt: _storage.GetSyncMeta("user", ownerId, updatedAtKey)));
            var appliedRows = bucketState.Rows;
            if (appliedRows == null)
            {
                // Storage failure: abort, the marks stay set.
                return false;
            }
            // An empty applied list clears the mark instead of keeping it, so a device with
            // nothing applied does not request a push on every pass.
            if (appliedRows.Count == 0)
            {
                // No applied preset to report for this device: the mark is moot.
                await ClearDeviceStateDirtyAsync(ownerId, key, dirtyGeneration);
                continue;
            }
            // Item2 of the chosen row is the preset id. Which unit's row wins is decided by
            // ChooseAppliedPresetRow, and only that preset is reported for the whole bucket.
            int activePresetId = SettingsSyncService.ChooseAppliedPresetRow(appliedRows).Item2;

            // The state push carries the preset's uid, so resolve the id to
            // it. A missing preset row skips the push and clears the mark.
            string? activeUid = null;
            // Presets is dereferenced without a null check. Only the applied-preset rows are
            // checked for a storage failure above.
            foreach (var preset in bucketState.Presets!)
            {
                if (preset.Id == activePresetId)
                {
                    activeUid = preset.Uid;
                    break;
                }
            }
            if (activeUid == null)
            {
                _logger.LogWarning(
                    "Sync pass: applied preset {PresetId} for device {VendorId:X4}:{ProductId:X4} has no local row; skipping devices/update.",
                    activePresetId, vendorId, productId);
                // Clearing here rather than keeping the mark stops a preset id with no local row
                // from being retried forever.
                await ClearDeviceStateDirtyAsync(ownerId, key, dirtyGeneration);
                continue;
            }
            if (SettingsSyncService.AppliedPresetRowsDisagree(appliedRows, activePresetId))
            {
                // One (vendor_id, product_id) bucket carries one active preset
                // for all of its units: the chosen unit's preset is pushed.
                _logger.LogWarning(
                    "Sync pass: units of device {VendorId:X4}:{ProductId:X4} disagree on the applied preset; pushing preset {PresetUid} and dropping the rest (API v2.0 has no per-unit device state).",
                    vendorId, productId, activeUid);
            }

            var response = await _syncApi.UpdateDeviceStateAsync(
                token, vendorId, productId, activeUid, bucketState.UpdatedAt);
            if (Aborts(response, "devices/update"))
            {
                return false;
            }
            if (SettingsSyncService.HasErrorCode(response, DeviceStateConflict))
            {
                // One fresh GET, one retry; a second conflict waits for a
                // later pass.
                var current = await _syncApi.GetDeviceStateAsync(token, vendorId, productId);
                if (Aborts(current, "devices/get"))
                {
                    return false;
                }
                string? retryUpdatedAt = current.UpdatedAt;
                if (retryUpdatedAt is not { Length: > 0 })
                {
                    _logger.LogWarning(
                        "Sync pass: devices/get after DEVICE_STATE_CONFLICT returned no updated_at for {VendorId:X4}:{ProductId:X4}; retrying next pass.",
                        vendorId, productId);
                    // continue keeps the dirty mark, so this bucket is tried again on the next
                    // pass, while the other buckets in this loop still run.
                    continue;
                }
                response = await _syncApi.UpdateDeviceStateAsync(
                    token, vendorId, productId, activeUid, retryUpdatedAt);
                if (Aborts(response, "devices/update"))
                {
                    return false;
                }
                if (SettingsSyncService.HasErrorCode(response, DeviceStateConflict))
                {
                    _logger.LogWarning(
                        "Sync pass: devices/update conflicted twice for {VendorId:X4}:{ProductId:X4}; retrying next pass.",
                        vendorId, productId);
                    continue;
                }
            }

            // This is checked after the conflict retry, so a retried request answering
            // ACTIVE_PRESET_NOT_FOUND also clears the mark.
            if (SettingsSyncService.HasErrorCode(response, ActivePresetNotFound))
            {
                // The pushed preset is not on the server: the mark is cleared.
                _logger.LogWarning(
                    "Sync pass: devices/update for {VendorId:X4}:{ProductId:X4} rejected (ACTIVE_PRESET_NOT_FOUND) — preset {Uid} is not on the server yet.",
                    vendorId, productId, activeUid);
                await ClearDeviceStateDirtyAsync(ownerId, key, dirtyGeneration);
                continue;
            }

            if (SettingsSyncService.ConfirmedSuccess(response))
            {
                string? newUpdatedAt = response.UpdatedAt;
                await _storage.RunOnStorageAsync(() =>
                {
                    if (newUpdatedAt is { Length: > 0 })
                    {
                        _storage.SetSyncMeta("user", ownerId, updatedAtKey, newUpdatedAt);
                    }
                    // The removal is conditioned on the generation value read at the start of the
                    // phase, not on the key alone.
                    _storage.RemoveSyncMetaIfValue("user", ownerId, key, dirtyGeneration);
                });
            }
            else if (SettingsSyncService.Succeeded(response))
            {
                _logger.LogWarning(
                    "Sync pass: devices/update for {VendorId:X4}:{ProductId:X4} returned an unparseable 2xx body; leaving the dirty mark set.",
                    vendorId, productId);
            }
            else
            {
                _logger.LogWarning(
                    "Sync pass: devices/update rejected for {VendorId:X4}:{ProductId:X4}: {Message}",
                    vendorId, productId, response.Message ?? response.ErrorCode);
            }
        }
        return true;
    }

    private Task ClearDeviceStateDirtyAsync(string ownerId, string dirtyKey, string generation)
    {
        return _storage.RunOnStorageAsync(() =>
            _storage.RemoveSyncMetaIfValue("user", ownerId, dirtyKey, generation));
    }

    /// <summary>
    /// Pending add/remove marks for the device list (devices/add and
    /// devices/remove). Add requests take the name of the local device card;
    /// remove sends the identifiers alone. An add mark without a local card
    /// is skipped and retried on a later pass.
    /// </summary>
    private async Task<bool> PushDeviceRosterAsync(string ownerId, string token)
    {
        var rosterKeys = await _storage.RunOnStorageAsync(
            () => _storage.GetSyncMetaByPrefix("user", ownerId, "deviceroster."));
        if (rosterKeys == null)
        {
            return false;
        }
        // Cards are loaded lazily, at most once per phase, and only when an add mark is present.
        // Remove-only phases never read devices.
        System.Collections.Generic.List<DeviceRecord>? cards = null;
        foreach (var (key, generation) in rosterKeys)
        {
            bool isAdd = key.EndsWith(".add", StringComparison.Ordinal);
            // isRemove requires !isAdd, so a key ending in ".add" is never treated as a remove.
            bool isRemove = !isAdd && key.EndsWith(".remove", StringComparison.Ordinal);
            if (!isAdd && !isRemove)
            {
                _logger.LogWarning("Sync pass: unrecognized sync_meta key '{Key}'; skipping.", key);
                continue;
            }
            string suffix = isAdd ? ".add" : ".remove";
            if (!TryParseVidPidKey(key, "deviceroster.", suffix, out int vendorId, out int productId))
            {
                _logger.LogWarning("Sync pass: unrecognized sync_meta key '{Key}'; skipping.", key);
                continue;
            }

            string? name = null;
            if (isAdd)
            {
                cards ??= await _storage.RunOnStorageAsync(() => _storage.GetDevices("user", ownerId));
                if (cards == null)
                {
                    return false;
                }
                // The name comes from the first card whose settings bucket matches the pair.
                name = FindRosterName(cards, vendorId, productId);
                if (name == null)
                {
                    // No local card yet: keep the mark and retry on a later pass.
                    _logger.LogDebug(
                        "Sync pass: no card for roster add {VendorId:X4}:{ProductId:X4}; skipping.",
                        vendorId, productId);
                    // The mark stays, so the add is retried once the device card exists.
                    continue;
                }
            }

            string endpoint = isAdd ? "devices/add" : "devices/remove";
            var response = isAdd
                ? await _syncApi.AddDeviceAsync(token, vendorId, productId, name!)
                : await _syncApi.RemoveDeviceAsync(token, vendorId, productId);
            if (Aborts(response, endpoint))
            {
                return false;
            }
            // Already added (add) / already removed (remove) are treated as
            // done, not failures, and the mark clears.
            bool alreadyDone = SettingsSyncService.HasErrorCode(
                response, isAdd ? DeviceAlreadyExists : DeviceNotFound);
            if (SettingsSyncService.ConfirmedSuccess(response) || alreadyDone)
            {
                await _storage.RunOnStorageAsync(() =>
                    _storage.RemoveSyncMetaIfValue("user", ownerId, key, generation));
            }
            else if (SettingsSyncService.Succeeded(response))
            {
                _logger.LogWarning(
                    "Sync pass: {Endpoint} for {VendorId:X4}:{ProductId:X4} returned an unparseable 2xx body; leaving the mark set.",
                    endpoint, vendorId, productId);
            }
            else
            {
                _logger.LogWarning(
                    "Sync pass: {Endpoint} rejected for {VendorId:X4}:{ProductId:X4}: {Message}; dropping the mark.",
                    endpoint, vendorId, productId, response.Message ?? response.ErrorCode);
                // A rejected request must not replay every pass.
                await _storage.RunOnStorageAsync(() =>
                    _storage.RemoveSyncMetaIfValue("user", ownerId, key, generation));
            }
        }
        return true;
    }

    /// <summary>
    /// Notifications: delete-all, then read-all, then per-row delete
    /// tombstones, then dirty rows (add for rows without a server id,
    /// read/unread for the rest).
    /// </summary>
    private async Task PushNotificationsAsync(string ownerId, string token)
    {
        // Each tuple's Ok is constant true. A storage failure is signalled only by the list reads
        // further down.
        var deleteAll = await _storage.RunOnStorageAsync(
            () => (Ok: true, Generation: _storage.GetSyncMeta(
                "user", ownerId, "notifications.delete_all")));
        if (!deleteAll.Ok)
        {
            return;
        }
        // A null generation means no delete-all is pending. The per-kind order is delete-all,
        // read-all, per-row deletes, then dirty rows, as listed in the summary.
        if (deleteAll.Generation != null)
        {
            var answer = await _syncApi.DeleteAllNotificationsAsync(token);
            // From here on, an abort returns from the whole method. This is the last phase, so
            // nothing else is skipped.
            if (Aborts(answer, "notifications/delete_all"))
            {
                return;
            }
            if (SettingsSyncService.ConfirmedSuccess(answer))
            {
                await _storage.RunOnStorageAsync(() =>
                    _storage.RemoveSyncMetaIfValue(
                        "user", ownerId,
                        "notifications.delete_all",
                        deleteAll.Generation));
            }
            else
            {
                _logger.LogWarning(
                    "Sync pass: notifications/delete_all did not confirm ({Message}); leaving the mark set.",
                    answer.Message ?? answer.ErrorCode);
            }
        }

        var readAll = await _storage.RunOnStorageAsync(
            () => (Ok: true, Generation: _storage.GetSyncMeta(
                "user", ownerId, "notifications.read_all")));
        if (!readAll.Ok)
        {
            return;
        }
        if (readAll.Generation != null)
        {
            var answer = await _syncApi.ReadAllNotificationsAsync(token);
            if (Aborts(answer, "notifications/read_all"))
            {
                return;
            }
            if (SettingsSyncService.ConfirmedSuccess(answer))
            {
                await _storage.RunOnStorageAsync(() =>
                    _storage.RemoveSyncMetaIfValue(
                        "user", ownerId,
                        "notifications.read_all",
                        readAll.Generation));
            }
            else
            {
                _logger.LogWarning(
                    "Sync pass: notifications/read_all did not confirm ({Message}); leaving the mark set.",
                    answer.Message ?? answer.ErrorCode);
            }
        }

        // Per-row delete tombstones: a confirmed success or
        // NOTIFICATION_NOT_FOUND removes it; any other rejection keeps it for
        // the next pass.
        var deleteTombstones = await _storage.RunOnStorageAsync(
            () => _storage.GetSyncTombstones("user", ownerId, "notification"));
        if (deleteTombstones == null)
        {
            return;
        }
        foreach (var (uid, _, _, _) in deleteTombstones)
        {
            // A tombstone uid that does not parse as a server id is dropped.
            if (!long.TryParse(uid, NumberStyles.Integer, CultureInfo.InvariantCulture, out long serverId))
            {
                _logger.LogWarning(
                    "Sync pass: unparseable notification tombstone uid '{Uid}'; dropping it.",
                    uid);
                await _storage.RunOnStorageAsync(
                    () => _storage.RemoveSyncTombstone("user", ownerId, "notification", uid));
                continue;
            }
            var answer = await _syncApi.DeleteNotificationAsync(token, serverId);
            if (Aborts(answer, "notifications/delete"))
            {
                return;
            }
            if (SettingsSyncService.ConfirmedSuccess(answer)
                || SettingsSyncService.HasErrorCode(answer, NotificationNotFound))
            {
                await _storage.RunOnStorageAsync(() =>
                    _storage.RemoveSyncTombstone("user", ownerId, "notification", uid));
            }
            else
            {
                _logger.LogWarning(
                    "Sync pass: notifications/delete rejected for server id {ServerId}: {Message}; retrying next pass.",
                    serverId, answer.Message ?? answer.ErrorCode);
            }
        }

        // Dirty rows: rows with no server id go through notifications/add;
        // known-id rows push their current read state through read/unread.
        var dirtyRows = await _storage.RunOnStorageAsync(
            () => _storage.GetDirtyNotifications("user", ownerId));
        if (dirtyRows == null)
        {
            return;
        }
        foreach (var row in dirtyRows)
        {
            // Rows with no server id take the add path. Only an abort inside it stops the loop.
            if (row.ServerId is not { } knownRowServerId)
            {
                if (!await PushNotificationAddAsync(ownerId, token, row))
                {
                    return;
                }
                continue;
            }

            long serverId = knownRowServerId;
            // The current local read state decides the endpoint, so only the final state is sent
            // however often it toggled.
            var answer = row.IsRead
                ? await _syncApi.ReadNotificationAsync(token, serverId)
                : await _syncApi.UnreadNotificationAsync(token, serverId);
            string readOrUnread = row.IsRead ? "notifications/read" : "notifications/unread";
            if (Aborts(answer, readOrUnread))
            {
                return;
            }
            // recordTombstone: false is used because the server already lacks the row, so writing
            // a tombstone would only lead to a delete that answers not found.
            if (SettingsSyncService.HasErrorCode(answer, NotificationNotFound))
            {
                _logger.LogInformation(
                    "Sync pass: {Endpoint} answered NOTIFICATION_NOT_FOUND for server id {ServerId}; removing the local row.",
                    readOrUnread, serverId);
                await _storage.RunOnStorageAsync(() =>
                    _storage.DeleteNotification(row.Id, recordTombstone: false));
            }
            else if (SettingsSyncService.ConfirmedSuccess(answer))
            {
                await _storage.RunOnStorageAsync(() =>
                    _storage.ClearNotificationDirty(row.Id, row.LocalRev));
            }
            else if (SettingsSyncService.Succeeded(answer))
            {
                _logger.LogWarning(
                    "Sync pass: {Endpoint} returned an unparseable 2xx body for server id {ServerId}; leaving the row dirty.",
                    readOrUnread, serverId);
            }
            else
            {
                // Rejected read/unread requests are cleared rather than retried, unlike an
                // unparseable 2xx, which leaves the row dirty.
                _logger.LogWarning(
                    "Sync pass: {Endpoint} rejected for server id {ServerId}: {Message}; dropping the mark.",
                    readOrUnread, serverId, answer.Message ?? answer.ErrorCode);
                await _storage.RunOnStorageAsync(() =>
                    _storage.ClearNotificationDirty(row.Id, row.LocalRev));
            }
        }
    }

    /// <summary>
    /// Pushes one no-server-id notification row: notifications/add first, the
    /// returned server id stored, and a read follow-up only when the row was
    /// already read. Returns false only on an abort condition.
    /// </summary>
    private async Task<bool> PushNotificationAddAsync(
        string ownerId, string token, NotificationRecord row)
    {
        // Title/type clamped to the API maximums so an over-long value cannot
        // turn into a guaranteed-rejection retry loop.
        string title = row.Title.Length > NotificationTitleMaxLength
            ? row.Title.Substring(0, NotificationTitleMaxLength)
            : row.Title;
        // Substring keeps only the first 50 characters, so a 60-character type is sent as
        // characters 0 to 49. The title is clamped to 255 the same way.
        string type = row.Type.Length > NotificationTypeMaxLength
            ? row.Type.Substring(0, NotificationTypeMaxLength)
            : row.Type;
        var answer = await _syncApi.AddNotificationAsync(token, new NotificationAddRequest
        {
            Title = title,
            // An empty body reuses the title.
            Message = row.Subtitle.Length > 0 ? row.Subtitle : title,
            Type = type,
        });
        if (Aborts(answer, "notifications/add"))
        {
            return false;
        }

        // Success without a server id falls into the else branch. The row is then cleared dirty
        // and never pushed again.
        if (SettingsSyncService.ConfirmedSuccess(answer)
            && answer.Notification?.Id is { } serverId)
        {
            // Store the server id first; when the row cannot take it, a
            // tombstone for that id is written instead and nothing more is
            // pushed for this row.
            var decision = await _storage.RunOnStorageAsync<bool?>(() =>
            {
                // When the server id cannot be stored on the row, the server copy would be
                // orphaned. The tombstone makes a later pass delete it on the server.
                if (!_storage.SetNotificationServerId(row.Id, serverId))
                {
                    _storage.WriteNotificationTombstone("user", ownerId, serverId);
                    return false;
                }
                _storage.ClearNotificationDirty(row.Id, row.LocalRev);
                return true;
            });
            // False (tombstone written) and a null result both stop here without a read follow-up,
            // and the pass still continues.
            if (decision != true)
            {
                return true;
            }
            if (row.IsRead)
            {
                var read = await _syncApi.ReadNotificationAsync(token, serverId);
                if (Aborts(read, "notifications/read"))
                {
                    return false;
                }
                // An unconfirmed read follow-up is only logged. The row is already clean, so the
                // read state is not pushed again unless the row becomes dirty.
                if (!SettingsSyncService.ConfirmedSuccess(read))
                {
                    _logger.LogWarning(
                        "Sync pass: read follow-up after notifications/add did not confirm for server id {ServerId}.",
                        serverId);
                }
            }
        }
        else
        {
            _logger.LogWarning(
                "Sync pass: notifications/add did not yield a server id for row {Id} ({Message}); the entry stays local-only.",
                row.Id, answer.Message ?? answer.ErrorCode);
            // Clearing dirty stops repeated adds of a row the server did not accept. The row stays
            // only on this device.
            await _storage.RunOnStorageAsync(
                () => _storage.ClearNotificationDirty(row.Id, row.LocalRev));
        }
        return true;
    }

    /// <summary>
    /// The device list add request's name: the name of the local card for the
    /// (vendor, product) pair, cut at 255 characters; null when there is no
    /// such card.
    /// </summary>
    private static string? FindRosterName(
        System.Collections.Generic.List<DeviceRecord> devices,
        int vendorId,
        int productId)
    {
        foreach (var card in devices)
        {
            var (cardVid, cardPid) = SettingsSyncService.SettingsBucketOf(card);
            if (cardVid == vendorId && cardPid == productId)
            {
                // Names share the 255-character limit used for notification titles. Example: a
                // 300-character name is sent as its first 255 characters.
                return card.Name.Length > NotificationTitleMaxLength
                    ? card.Name.Substring(0, NotificationTitleMaxLength)
                    : card.Name;
            }
        }
        return null;
    }

    /// <summary>
    /// Parses the (vendor, product) pair out of a prefixed, suffixed sync_meta
    /// key ([prefix][vendor]:[product][suffix]); an unparseable key returns
    /// false and never throws.
    /// </summary>
    internal static bool TryParseVidPidKey(
        string key, string prefix, string suffix, out int vendorId, out int productId)
    {
        // The out values are set to zero up front, so every false return leaves them at 0.
        vendorId = 0;
        productId = 0;
        // The key must be longer than prefix plus suffix, so at least one character remains
        // between them. An exact-length key is rejected before AsSpan could get an empty or
        // negative slice.
        if (key.Length <= prefix.Length + suffix.Length)
        {
            return false;
        }
        // Prefix and suffix are cut by length only; callers check the suffix with EndsWith first.
        // For "devicestate.1234:5678.dirty", the body is "1234:5678".
        var body = key.AsSpan(prefix.Length, key.Length - prefix.Length - suffix.Length);
        int colon = body.IndexOf(':');
        // colon <= 0 rejects a missing colon and an empty vendor part. An empty product part is
        // rejected by int.TryParse.
        if (colon <= 0)
        {
            return false;
        }
        // Both parts are parsed as decimal integers with the invariant culture.
        // NumberStyles.Integer also accepts surrounding whitespace and a leading sign. The &&
        // means productId is assigned only after vendorId parses.
        return int.TryParse(body.Slice(0, colon), NumberStyles.Integer,
                   CultureInfo.InvariantCulture, out vendorId)
            && int.TryParse(body.Slice(colon + 1), NumberStyles.Integer,
                   CultureInfo.InvariantCulture, out productId);
    }

    /// <summary>
    /// True when the pass must stop entirely: a network error, an invalid
    /// token, or an expired session on an authenticated request. A rate limit
    /// is also terminal for the pass; it additionally holds the coordinator's
    /// cooldown so the next scheduled pass waits it out.
    /// </summary>
    private bool Aborts(ApiResponse response, string endpoint)
    {
        // Network errors are checked first. Only when a response exists are its error code and
        // rate-limit flag examined.
        if (response.IsNetworkError)
        {
            _logger.LogWarning("Sync pass aborted at {Endpoint}: {Message}", endpoint, response.Message);
            return true;
        }
        // Either token error means no later request in this pass can succeed. Stopping avoids
        // sending every remaining item with a rejected session.
        if (SettingsSyncService.HasErrorCode(response, "TOKEN_REQUIRED")
            || SettingsSyncService.HasErrorCode(response, "INVALID_OR_EXPIRED_TOKEN"))
        {
            _logger.LogWarning(
                "Sync pass aborted at {Endpoint}: session token rejected", endpoint);
            return true;
        }
        if (response.IsRateLimited)
        {
            // Retry-After is bounded by SelectCooldown. A missing or non-positive value falls back
            // to the configured cooldown.
            var cooldown = SelectCooldown(response.RetryAfter, _rateLimitCooldown);
            lock (_gate)
            {
                // The deadline is written under _gate because the pass loop reads it there (in
                // RunPassLoopAsync and WaitOutRateLimitCooldownAsync). A later rate limit in the same pass overwrites an earlier
                // deadline.
                _rateLimitedUntil = DateTimeOffset.UtcNow + cooldown;
            }
            _logger.LogWarning(
                "Sync pass aborted at {Endpoint}: rate limited, cooling down for {Cooldown}",
                endpoint, cooldown);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The cooldown to hold after a rate-limited request: its Retry-After when
    /// positive, otherwise the fallback, and never beyond the five-minute
    /// ceiling.
    /// </summary>
    internal static TimeSpan SelectCooldown(TimeSpan? retryAfter, TimeSpan fallback)
    {
        // Examples: null gives the fallback (60 s by default), zero or negative gives the
        // fallback, 30 s gives 30 s, and 10 min is capped to 5 min.
        if (retryAfter is not { } delay || delay <= TimeSpan.Zero)
        {
            return fallback;
        }
        return delay > MaxRateLimitCooldown ? MaxRateLimitCooldown : delay;
    }

    /// <summary>
    /// Waits until any active rate-limit cooldown has passed. On disposal
    /// before or during the wait it releases the pass and returns false.
    /// </summary>
    private async Task<bool> WaitOutRateLimitCooldownAsync()
    {
        TimeSpan remaining;
        CancellationToken shutdown;
        lock (_gate)
        {
            if (_disposed)
            {
                _passRunning = false;
                return false;
            }
            if (_rateLimitedUntil is not { } until)
            {
                return true;
            }
            // The deadline is cleared before waiting, so after the next pass _rateLimitedUntil is
            // non-null only if that pass was rate limited again. Without this, RunPassLoopAsync would see
            // a stale deadline and the cooldown retry would be spent wrongly.
            _rateLimitedUntil = null;
            // This can be zero or negative when the deadline passed while the previous pass was
            // still finishing. The check below then skips the delay.
            remaining = until - DateTimeOffset.UtcNow;
            shutdown = _lifetimeCts.Token;
        }
        if (remaining <= TimeSpan.Zero)
        {
            return true;
        }
        try
        {
            await Task.Delay(remaining, shutdown);
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                _passRunning = false;
            }
            return false;
        }
        // Disposal can happen right as the delay ends without cancelling it, so _disposed is
        // checked again before a pass starts.
        lock (_gate)
        {
            if (_disposed)
            {
                _passRunning = false;
                return false;
            }
        }
        return true;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Once set, Signal, StartPass and the cooldown wait all refuse to start new work. A
            // pass already inside RunPassAsync still runs to its end, and RunPassLoopAsync then exits
            // on _disposed.
            _disposed = true;
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
            // Cancelling the lifetime source ends a pass loop waiting in
            // WaitOutRateLimitCooldownAsync. Its catch then resets _passRunning. Cancel runs
            // before Dispose, so the captured token is already cancelled when the source is
            // released.
            _lifetimeCts.Cancel();
            _lifetimeCts.Dispose();
        }
        // Unsubscribing happens outside the lock. A Signal raised in between returns early on
        // _disposed.
        _storage.SyncRelevantDataChanged -= Signal;
        _settingsSync.SyncCompleted -= Signal;
    }
}
