using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;
using RenlaNor.App.Models.Settings;

namespace RenlaNor.App.Services;

/// <summary>
/// Default <see cref="ISettingsRepository"/>: reads and writes per-device settings and app
/// preferences in the local store (see <see cref="LocalStorageService"/>). Rows are keyed by the
/// owner (kind and id) that the injected <see cref="ICurrentOwnerProvider"/> returns when each
/// call runs, so this repository keeps an owner-free signature for its consumers.
///
/// The blocking storage work runs on the storage thread through
/// <see cref="LocalStorageService.RunOnStorageAsync"/>; each method exposes it as a task.
/// </summary>
public sealed class SettingsRepository : ISettingsRepository
{
  private readonly LocalStorageService _storage;
  private readonly ICurrentOwnerProvider _ownerProvider;

  /// <param name="storage">The local settings store (see
  /// <see cref="LocalStorageService"/>).</param>
  /// <param name="ownerProvider">Supplies the owner to read/write each setting under; all
  ///   persistence is keyed by whatever <see cref="ICurrentOwnerProvider.GetCurrent"/>
  ///   returns when each call runs.</param>
  public SettingsRepository(LocalStorageService storage, ICurrentOwnerProvider ownerProvider)
  {
    _storage = storage;
    _ownerProvider = ownerProvider;
  }

  // Pending device-scoped writes keyed by device. A reference count rather than a bool so
  // overlapping saves for the same device can't clear the flag early — see
  // HasPendingDeviceWrites.
  private readonly ConcurrentDictionary<(int Vid, int Pid, string DeviceKey), int> _pendingDeviceWrites = new();

  /// <inheritdoc />
  public bool HasPendingDeviceWrites(int vid, int pid, string deviceKey) =>
    _pendingDeviceWrites.TryGetValue((vid, pid, deviceKey ?? string.Empty), out var pending) && pending > 0;

  /// <summary>
  /// Queues a device-scoped settings write on the storage thread and tracks its lifetime
  /// in <see cref="_pendingDeviceWrites"/>. The decrement is attached as a continuation on the
  /// queued task, so it only runs once that task has finished.
  /// </summary>
  private Task RunDeviceWrite(int vid, int pid, string deviceKey, System.Action work)
  {
    // A null device key is folded to the empty string, so it shares one counter with an empty key;
    // HasPendingDeviceWrites folds the same way, or lookups would miss.
    var scope = (vid, pid, deviceKey ?? string.Empty);
    // Counted up before the work is queued, so HasPendingDeviceWrites already reports true while
    // the task waits for the storage thread.
    _pendingDeviceWrites.AddOrUpdate(scope, 1, (_, n) => n + 1);
    var task = _storage.RunOnStorageAsync(work);
    // The continuation runs whether the work succeeds, faults or is cancelled, so a failed write
    // never leaves the count stuck above zero. The entry stays in the map at zero rather than
    // being removed, which HasPendingDeviceWrites treats as no pending writes.
    _ = task.ContinueWith(_ => _pendingDeviceWrites.AddOrUpdate(scope, 0, (_, n) => n - 1),
      CancellationToken.None,
      TaskContinuationOptions.ExecuteSynchronously,
      TaskScheduler.Default);
    return task;
  }

  /// <inheritdoc />
  public Task<RgbDeviceSettings?> LoadRgbAsync(int vid, int pid, string deviceKey, CancellationToken ct = default)
  {
    // Once storage has shut down, reads hand back null (no settings) instead of touching the
    // closed store. Null is also the natural "not configured yet" answer.
    var owner = _ownerProvider.GetCurrent();
    // The owner is read once here and captured by value, so a change of account while the work
    // waits in the queue still reads from the account current at call time.
    if (owner is null || _storage.IsShutDown) return Task.FromResult<RgbDeviceSettings?>(null);
    // Passing kind and id by value keeps the queued lambda from calling the owner provider again
    // on the storage thread.
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return _storage.RunOnStorageAsync(() =>
    {
      var record = _storage.GetRgbState(ownerKind, ownerId, vid, pid, deviceKey);
      if (record is null) return null;
      var effects = new Dictionary<string, PerEffectSettings>(record.Effects.Count);
      foreach (var e in record.Effects)
        effects[e.EffectKey] = new PerEffectSettings(e.Hex, e.Brightness, e.Speed, e.IsRainbow);
      return new RgbDeviceSettings(record.IsEnabled, record.SelectedEffect, effects);
    });
  }

  /// <inheritdoc />
  public Task SaveRgbAsync(int vid, int pid, string deviceKey, RgbDeviceSettings state, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    // With no current owner nothing is written and the returned task is already complete; the
    // pending-write counter is never touched.
    if (owner is null) return Task.CompletedTask;
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    // The effect records are built on the calling thread, so the storage work sees this snapshot
    // even if the caller's dictionary changes after this returns.
    var effects = state.Effects
      .Select(kv => new RgbEffectRecord
      {
        EffectKey = kv.Key,
        Hex = kv.Value.Hex,
        Brightness = kv.Value.Brightness,
        Speed = kv.Value.Speed,
        IsRainbow = kv.Value.IsRainbow
      })
      .ToList();
    return RunDeviceWrite(vid, pid, deviceKey, () =>
      _storage.SaveRgbState(ownerKind, ownerId, vid, pid, deviceKey, state.IsEnabled, state.SelectedEffectKey, effects));
  }

  /// <summary>Key prefix under which each per-stage DPI preset is saved:
  ///   <c>dpi.stage.{stageIndex}.value</c>, <c>dpi.stage.{stageIndex}.r</c>,
  ///   <c>dpi.stage.{stageIndex}.g</c>, and <c>dpi.stage.{stageIndex}.b</c>.</summary>
  private const string KeyDpiStagePrefix = "dpi.stage.";

  /// <summary>Key for the active DPI stage index.</summary>
  internal const string KeyDpiActiveStage = "dpi.activeStage";

  /// <summary>Key for the persisted polling-rate choice, in hertz.</summary>
  internal const string KeyPollingRateHz = "pollingRate.hz";

  // ---- Mouse payload keys ----
  private const string KeyMouseButtonDebounce = "mouse.buttonDebounce";
  private const string KeyMouseLiftOff = "mouse.liftOffDistance";

  // ---- Audio payload keys ----
  private const string KeyAudioOutputVolume = "audio.outputVolume";
  private const string KeyAudioMicVolume = "audio.micVolume";

  // ---- App-preference keys ----
  internal const string PrefScrollOneScreen = "ScrollOneScreenAtATime";
  internal const string PrefScrollLines = "ScrollLines";
  internal const string PrefDoubleClickSpeed = "DoubleClickSpeed";
  internal const string PrefSleepTimer = "SleepTimer";
  internal const string PrefGenericLiftOffDistance = "GenericLiftOffDistance";

  /// <inheritdoc />
  public Task<DpiPresetsSettings?> LoadDpiPresetsAsync(int vid, int pid, string deviceKey, CancellationToken ct = default)
  {
    // Shutdown reads hand back null — see the matching note on LoadRgbAsync.
    var owner = _ownerProvider.GetCurrent();
    if (owner is null || _storage.IsShutDown) return Task.FromResult<DpiPresetsSettings?>(null);
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return _storage.RunOnStorageAsync(() =>
    {
      // Each stage is stored as up to four separate keys (value, r, g, b). A stage without a
      // value key is skipped; missing color keys read as 0.
      var settings = _storage.GetDeviceSettings(ownerKind, ownerId, vid, pid, deviceKey);
      // Stage indices are read from the stored `dpi.stage.{i}.*` keys rather than assumed,
      // so a device with a different stage count loads all of its persisted stages.
      var stages = new List<DpiPresetSetting>();
      // A SortedSet both drops the duplicate index produced by each stage's four keys and yields
      // stages in ascending index order, e.g. stored stages 2, 0, 1 load as 0, 1, 2.
      var stageIndices = new SortedSet<int>();
      foreach (var key in settings.Keys)
        if (key.StartsWith(KeyDpiStagePrefix))
        {
          var rest = key.AsSpan(KeyDpiStagePrefix.Length);
          var dot = rest.IndexOf('.');
          // Only keys shaped like `dpi.stage.{int}.` count; `dpi.stage..value` (dot at position 0)
          // or a non-numeric index is ignored. Parsing uses the invariant culture so stored keys
          // decode the same on every locale.
          if (dot > 0 && int.TryParse(rest[..dot], NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
            stageIndices.Add(idx);
        }
      foreach (var i in stageIndices)
      {
        if (!settings.TryGetValue($"{KeyDpiStagePrefix}{i}.value", out var value)) continue;
        settings.TryGetValue($"{KeyDpiStagePrefix}{i}.r", out var r);
        settings.TryGetValue($"{KeyDpiStagePrefix}{i}.g", out var g);
        settings.TryGetValue($"{KeyDpiStagePrefix}{i}.b", out var b);
        // Stored values are doubles; the casts truncate toward zero, so 800.9 loads as 800. A
        // color key that never existed reads as 0.
        stages.Add(new DpiPresetSetting(i, (int)value, (byte)r, (byte)g, (byte)b));
      }
      // No parsable stage means "not configured", so an empty list is never handed back.
      return stages.Count == 0 ? null : new DpiPresetsSettings(stages);
    });
  }

  /// <inheritdoc />
  public Task SaveDpiPresetsAsync(int vid, int pid, string deviceKey, DpiPresetsSettings state, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    if (owner is null) return Task.CompletedTask;
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    // Four keys per stage: three stages produce twelve entries.
    var values = new List<(string Key, double Value)>(state.Stages.Count * 4);
    foreach (var stage in state.Stages)
    {
      values.Add(($"{KeyDpiStagePrefix}{stage.StageIndex}.value", stage.DpiValue));
      values.Add(($"{KeyDpiStagePrefix}{stage.StageIndex}.r", stage.R));
      values.Add(($"{KeyDpiStagePrefix}{stage.StageIndex}.g", stage.G));
      values.Add(($"{KeyDpiStagePrefix}{stage.StageIndex}.b", stage.B));
    }
    // Replace every key under the stage prefix, so stages no longer in the payload
    // (e.g. after a stage-count drop) don't linger in the store.
    return RunDeviceWrite(vid, pid, deviceKey,
      () => _storage.ReplaceDeviceSettingsWithPrefix(ownerKind, ownerId, vid, pid, deviceKey, KeyDpiStagePrefix, values));
  }

  /// <inheritdoc />
  public Task<int?> LoadActiveDpiStageAsync(int vid, int pid, string deviceKey, CancellationToken ct = default)
  {
    // Shutdown reads hand back null — see the matching note on LoadRgbAsync.
    var owner = _ownerProvider.GetCurrent();
    if (owner is null || _storage.IsShutDown) return Task.FromResult<int?>(null);
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return _storage.RunOnStorageAsync(() =>
      _storage.GetDeviceSettings(ownerKind, ownerId, vid, pid, deviceKey).TryGetValue(KeyDpiActiveStage, out var v)
        ? (int?)v
        : null);
  }

  /// <inheritdoc />
  public Task SaveActiveDpiStageAsync(int vid, int pid, string deviceKey, int stageIndex, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    if (owner is null) return Task.CompletedTask;
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return RunDeviceWrite(vid, pid, deviceKey, () =>
      _storage.SetDeviceSetting(ownerKind, ownerId, vid, pid, deviceKey, KeyDpiActiveStage, stageIndex));
  }

  /// <inheritdoc />
  public Task<int?> LoadPollingRateAsync(int vid, int pid, string deviceKey, CancellationToken ct = default)
  {
    // Shutdown reads hand back null — see the matching note on LoadRgbAsync. Null is also the
    // natural "not set yet" answer.
    var owner = _ownerProvider.GetCurrent();
    if (owner is null || _storage.IsShutDown) return Task.FromResult<int?>(null);
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return _storage.RunOnStorageAsync(() =>
      _storage.GetDeviceSettings(ownerKind, ownerId, vid, pid, deviceKey).TryGetValue(KeyPollingRateHz, out var v)
        ? (int?)v
        : null);
  }

  /// <inheritdoc />
  public Task SavePollingRateAsync(int vid, int pid, string deviceKey, int hz, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    if (owner is null) return Task.CompletedTask;
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return RunDeviceWrite(vid, pid, deviceKey, () =>
      _storage.SetDeviceSetting(ownerKind, ownerId, vid, pid, deviceKey, KeyPollingRateHz, hz));
  }

  /// <summary>
  /// Reads the persisted mouse payload from device-scoped settings. Returns null only when
  /// neither key was ever saved for this device; a single missing key decodes as 0.
  /// </summary>
  public Task<MouseSettingsPayload?> LoadMouseSettingsAsync(int vid, int pid, string deviceKey, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    if (owner is null || _storage.IsShutDown) return Task.FromResult<MouseSettingsPayload?>(null);
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return _storage.RunOnStorageAsync(() =>
    {
      var settings = _storage.GetDeviceSettings(ownerKind, ownerId, vid, pid, deviceKey);
      var hasDebounce = settings.TryGetValue(KeyMouseButtonDebounce, out var debounce);
      var hasLiftOff = settings.TryGetValue(KeyMouseLiftOff, out var liftOff);
      // Only when both keys are absent is the result null; if one exists the other decodes as 0.
      if (!hasDebounce && !hasLiftOff) return null;
      // The byte casts wrap values above 255 instead of clamping.
      return new MouseSettingsPayload((byte)debounce, (byte)liftOff);
    });
  }

  /// <summary>Saves the mouse payload as two device-scoped settings, tracked like the
  ///   other device writes (see <see cref="SaveDpiPresetsAsync"/>).</summary>
  public Task SaveMouseSettingsAsync(int vid, int pid, string deviceKey, MouseSettingsPayload payload, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    if (owner is null) return Task.CompletedTask;
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return RunDeviceWrite(vid, pid, deviceKey, () =>
      _storage.SetDeviceSettings(ownerKind, ownerId, vid, pid, deviceKey, new[]
      {
          (KeyMouseButtonDebounce, (double)payload.ButtonDebounce),
          (KeyMouseLiftOff, (double)payload.LiftOffDistance)
      }));
  }

  /// <summary>
  /// Reads the persisted audio payload from device-scoped settings. Returns null only when
  ///   neither key was ever saved for this device; a single missing key yields a null level
  ///   for that field.
  /// </summary>
  public Task<AudioSettingsPayload?> LoadAudioSettingsAsync(int vid, int pid, string deviceKey, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    if (owner is null || _storage.IsShutDown) return Task.FromResult<AudioSettingsPayload?>(null);
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return _storage.RunOnStorageAsync(() =>
    {
      var settings = _storage.GetDeviceSettings(ownerKind, ownerId, vid, pid, deviceKey);
      // Decoded per key: the store may hold one key but not the other.
      var hasOutput = settings.TryGetValue(KeyAudioOutputVolume, out var output);
      var hasMic = settings.TryGetValue(KeyAudioMicVolume, out var mic);
      if (!hasOutput && !hasMic) return null;
      return new AudioSettingsPayload(
        hasOutput ? (int)output : (int?)null,
        hasMic ? (int)mic : (int?)null);
    });
  }

  /// <summary>Saves the audio payload as device-scoped settings, tracked like the other
  ///   device writes (see <see cref="SaveDpiPresetsAsync"/>). A null
  ///   <see cref="AudioSettingsPayload.OutputVolume"/>/<see cref="AudioSettingsPayload.MicrophoneVolume"/>
  ///   writes no key for that level, so any previously saved value survives.</summary>
  public Task SaveAudioSettingsAsync(int vid, int pid, string deviceKey, AudioSettingsPayload payload, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    if (owner is null) return Task.CompletedTask;
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    var values = new List<(string Key, double Value)>(2);
    // Only levels that are set get a key, so saving one level leaves the other stored value as it
    // was.
    if (payload.OutputVolume is { } outputVolume) values.Add((KeyAudioOutputVolume, outputVolume));
    if (payload.MicrophoneVolume is { } microphoneVolume) values.Add((KeyAudioMicVolume, microphoneVolume));
    // When both levels are null there is nothing to write, so no storage work is queued and no
    // pending write is counted.
    if (values.Count == 0) return Task.CompletedTask;
    return RunDeviceWrite(vid, pid, deviceKey,
      () => _storage.SetDeviceSettings(ownerKind, ownerId, vid, pid, deviceKey, values));
  }

  // ---- App preferences ----

  /// <inheritdoc />
  public Task<AppPreferencesPayload?> LoadAppPreferencesAsync(CancellationToken ct = default)
  {
    // Shutdown reads hand back null — see the matching note on LoadRgbAsync.
    var owner = _ownerProvider.GetCurrent();
    if (owner is null || _storage.IsShutDown) return Task.FromResult<AppPreferencesPayload?>(null);
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    return _storage.RunOnStorageAsync(() =>
    {
      // Keys are stored per owner, so two accounts on the same machine don't share these
      // preferences. Null only when none of them has been saved yet.
      var scrollOne = _storage.GetAppPreference(ownerKind, ownerId, PrefScrollOneScreen);
      var scrollLines = _storage.GetAppPreference(ownerKind, ownerId, PrefScrollLines);
      var doubleClick = _storage.GetAppPreference(ownerKind, ownerId, PrefDoubleClickSpeed);
      var sleepTimer = _storage.GetAppPreference(ownerKind, ownerId, PrefSleepTimer);
      var liftOff = _storage.GetAppPreference(ownerKind, ownerId, PrefGenericLiftOffDistance);
      // Null only when none of the five keys exists; once any one is saved, the rest load with the
      // defaults below.
      if (scrollOne is null && scrollLines is null && doubleClick is null && sleepTimer is null && liftOff is null) return null;
      return new AppPreferencesPayload(
        (scrollOne ?? 0) != 0,
        scrollLines ?? 3,
        doubleClick ?? 550,
        sleepTimer ?? 120,
        liftOff ?? 0);
    });
  }

  /// <inheritdoc />
  public Task SaveAppPreferencesAsync(AppPreferencesPayload payload, CancellationToken ct = default)
  {
    var owner = _ownerProvider.GetCurrent();
    if (owner is null) return Task.CompletedTask;
    var (ownerKind, ownerId) = (owner.Value.Kind, owner.Value.Id);
    // Every save marks the preferences as dirty for sync.
    return _storage.RunOnStorageAsync(() =>
    {
      _storage.SetAppPreference(ownerKind, ownerId, PrefScrollOneScreen, payload.ScrollOneScreenAtATime ? 1 : 0);
      _storage.SetAppPreference(ownerKind, ownerId, PrefScrollLines, payload.ScrollLines);
      _storage.SetAppPreference(ownerKind, ownerId, PrefDoubleClickSpeed, payload.DoubleClickSpeed);
      _storage.SetAppPreference(ownerKind, ownerId, PrefSleepTimer, payload.SleepTimer);
      _storage.SetAppPreference(ownerKind, ownerId, PrefGenericLiftOffDistance, payload.GenericLiftOffDistance);
      // The dirty flag is set last, after all five values are written within the same queued work.
      _storage.MarkSyncDirty(ownerKind, ownerId, "preferences.dirty", true);
    });
  }
}
