/*
 * Persists per-device settings keyed by vendor id, product id and device key, with one load/save
 * pair for each kind: RGB, DPI presets, active DPI stage, polling rate, mouse payload and audio
 * payload. App preferences are the only global entry and take no device key. Every load returns a
 * nullable result. HasPendingDeviceWrites reports whether saves for a device are still
 * outstanding, so a save may still be pending after its call has been made.
 */
using RenlaNor.App.Models.Settings;

namespace RenlaNor.App.Services;

public interface ISettingsRepository
{
    /// <summary>
    /// Every device call takes the same vid, pid and deviceKey triple, so a save and a later load
    /// should pass identical values to refer to the same settings.
    /// </summary>
    Task<RgbDeviceSettings?> LoadRgbAsync(int vid, int pid, string deviceKey, CancellationToken ct = default);
    Task SaveRgbAsync(int vid, int pid, string deviceKey, RgbDeviceSettings state, CancellationToken ct = default);

    Task<DpiPresetsSettings?> LoadDpiPresetsAsync(int vid, int pid, string deviceKey, CancellationToken ct = default);
    Task SaveDpiPresetsAsync(int vid, int pid, string deviceKey, DpiPresetsSettings state, CancellationToken ct = default);

    /// <summary>
    /// The active stage is kept apart from the presets as a plain int index.
    /// </summary>
    Task<int?> LoadActiveDpiStageAsync(int vid, int pid, string deviceKey, CancellationToken ct = default);
    Task SaveActiveDpiStageAsync(int vid, int pid, string deviceKey, int stageIndex, CancellationToken ct = default);

    /// <summary>
    /// The rate is an int in hz, as the save parameter name shows.
    /// </summary>
    Task<int?> LoadPollingRateAsync(int vid, int pid, string deviceKey, CancellationToken ct = default);
    Task SavePollingRateAsync(int vid, int pid, string deviceKey, int hz, CancellationToken ct = default);

    Task<MouseSettingsPayload?> LoadMouseSettingsAsync(int vid, int pid, string deviceKey, CancellationToken ct = default);
    Task SaveMouseSettingsAsync(int vid, int pid, string deviceKey, MouseSettingsPayload payload, CancellationToken ct = default);

    Task<AudioSettingsPayload?> LoadAudioSettingsAsync(int vid, int pid, string deviceKey, CancellationToken ct = default);
    Task SaveAudioSettingsAsync(int vid, int pid, string deviceKey, AudioSettingsPayload payload, CancellationToken ct = default);

    /// <summary>App-global UI preferences. Returns null when nothing is stored yet.</summary>
    Task<AppPreferencesPayload?> LoadAppPreferencesAsync(CancellationToken ct = default);
    Task SaveAppPreferencesAsync(AppPreferencesPayload payload, CancellationToken ct = default);

    /// <summary>True when any Save* call is pending for the specified device.</summary>
    bool HasPendingDeviceWrites(int vid, int pid, string deviceKey);
}
