using System.Threading;

namespace RenlaNor.App.Services;

/// <summary>
/// App-facing surface around the OS audio endpoints of a device, matched by its container id.
/// </summary>
public interface IAudioEndpointService
{
    /// <summary>
    /// Output endpoint scalar volume for <paramref name="containerId"/> (0–100), or null when there
    /// is no active render device for that container.
    /// </summary>
    Task<int?> GetOutputVolumeAsync(string containerId, CancellationToken ct = default);

    /// <summary>
    /// Capture endpoint scalar volume for <paramref name="containerId"/> (0–100), or null when the
    /// device has no capture stream.
    /// </summary>
    Task<int?> GetMicrophoneVolumeAsync(string containerId, CancellationToken ct = default);

    /// <summary>
    /// percent uses the same 0–100 scale the getters report, and the interface sets no range check
    /// of its own.
    /// </summary>
    Task SetOutputVolumeAsync(string containerId, int percent, CancellationToken ct = default);

    /// <summary>
    /// Same 0–100 scale as GetMicrophoneVolumeAsync.
    /// </summary>
    Task SetMicrophoneVolumeAsync(string containerId, int percent, CancellationToken ct = default);

    /// <summary>
    /// Output endpoint per-endpoint mute. Null when there is no active container render device.
    /// </summary>
    Task<bool?> GetOutputMutedAsync(string containerId, CancellationToken ct = default);

    /// <summary>
    /// Null is the no-device result, as with GetOutputMutedAsync. Check it before reading the
    /// value, and don't treat null as "not muted".
    /// </summary>
    Task<bool?> GetMicrophoneMutedAsync(string containerId, CancellationToken ct = default);

    /// <summary>
    /// Output endpoint scalar + endpoint-mute state in one gRPC call.
    /// </summary>
    Task<AudioEndpointState> GetOutputStateAsync(string containerId, CancellationToken ct = default);

    /// <summary>
    /// Capture endpoint scalar + endpoint-mute state in one gRPC call.
    /// </summary>
    Task<AudioEndpointState> GetMicrophoneStateAsync(string containerId, CancellationToken ct = default);
}
