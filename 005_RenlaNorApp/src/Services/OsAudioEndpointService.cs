using RenlaNor.Stubs.Audio;

namespace RenlaNor.App.Services;

/// <summary>
/// The App's audio endpoint service: volume and mute of the OS audio endpoints of a device,
/// matched by its container id. The OS endpoints (Windows audio) are reached by no code here, so
/// the store of stubs/RenlaNor.Stubs.Audio stands in for them; it answers null for a container
/// with no endpoint, which callers keep apart from 0 and "not muted".
/// </summary>
public sealed class OsAudioEndpointService(StandInAudioEndpointStore endpoints) : IAudioEndpointService
{
    public Task<int?> GetOutputVolumeAsync(string containerId, CancellationToken ct = default) => Task.FromResult(endpoints.GetState(containerId, AudioFlow.Render).VolumePercent);
    public Task<int?> GetMicrophoneVolumeAsync(string containerId, CancellationToken ct = default) => Task.FromResult(endpoints.GetState(containerId, AudioFlow.Capture).VolumePercent);
    public Task SetOutputVolumeAsync(string containerId, int percent, CancellationToken ct = default) { endpoints.SetVolume(containerId, AudioFlow.Render, percent); return Task.CompletedTask; }
    public Task SetMicrophoneVolumeAsync(string containerId, int percent, CancellationToken ct = default) { endpoints.SetVolume(containerId, AudioFlow.Capture, percent); return Task.CompletedTask; }
    public Task<bool?> GetOutputMutedAsync(string containerId, CancellationToken ct = default) => Task.FromResult(endpoints.GetState(containerId, AudioFlow.Render).Muted);
    public Task<bool?> GetMicrophoneMutedAsync(string containerId, CancellationToken ct = default) => Task.FromResult(endpoints.GetState(containerId, AudioFlow.Capture).Muted);
    public Task<AudioEndpointState> GetOutputStateAsync(string containerId, CancellationToken ct = default) => Task.FromResult(State(containerId, AudioFlow.Render));
    public Task<AudioEndpointState> GetMicrophoneStateAsync(string containerId, CancellationToken ct = default) => Task.FromResult(State(containerId, AudioFlow.Capture));

    private AudioEndpointState State(string containerId, AudioFlow flow)
    {
        var (volume, muted) = endpoints.GetState(containerId, flow);
        return new AudioEndpointState(volume, muted);
    }
}
