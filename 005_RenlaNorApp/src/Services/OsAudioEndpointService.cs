namespace RenlaNor.App.Services;

/// <summary>
/// The App's audio endpoint service. The OS endpoint back-end (Windows audio endpoints matched by
/// container id) has no host service in this build, so every read answers "no endpoint" (null),
/// which callers keep apart from 0 and "not muted", and writes change nothing.
/// </summary>
public sealed class OsAudioEndpointService : IAudioEndpointService
{
    public Task<int?> GetOutputVolumeAsync(string containerId, CancellationToken ct = default) => Task.FromResult<int?>(null);
    public Task<int?> GetMicrophoneVolumeAsync(string containerId, CancellationToken ct = default) => Task.FromResult<int?>(null);
    public Task SetOutputVolumeAsync(string containerId, int percent, CancellationToken ct = default) => Task.CompletedTask;
    public Task SetMicrophoneVolumeAsync(string containerId, int percent, CancellationToken ct = default) => Task.CompletedTask;
    public Task<bool?> GetOutputMutedAsync(string containerId, CancellationToken ct = default) => Task.FromResult<bool?>(null);
    public Task<bool?> GetMicrophoneMutedAsync(string containerId, CancellationToken ct = default) => Task.FromResult<bool?>(null);
    public Task<AudioEndpointState> GetOutputStateAsync(string containerId, CancellationToken ct = default) => Task.FromResult(new AudioEndpointState(null, null));
    public Task<AudioEndpointState> GetMicrophoneStateAsync(string containerId, CancellationToken ct = default) => Task.FromResult(new AudioEndpointState(null, null));
}
