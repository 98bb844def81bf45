// Stands in for the operating system's audio endpoints (Windows audio, matched by device
// container id): each container may have a render (output) and a capture (microphone) endpoint,
// each with a scalar volume 0-100 and a mute flag, held in memory. A container with no endpoint of
// a flow answers null, never 0 or "not muted", and a write to it changes nothing.
namespace RenlaNor.Stubs.Audio;

/// <summary>The direction of an audio endpoint.</summary>
public enum AudioFlow
{
    Render,
    Capture,
}

public sealed class StandInAudioEndpointStore
{
    private sealed class Endpoint
    {
        public int VolumePercent;
        public bool Muted;
    }

    private readonly Dictionary<(string ContainerId, AudioFlow Flow), Endpoint> _endpoints = new();

    /// <summary>A device's endpoint of <paramref name="flow"/> appears (it is plugged in or pairs), unmuted.</summary>
    public void Connect(string containerId, AudioFlow flow, int volumePercent)
    {
        lock (_endpoints)
            _endpoints[Key(containerId, flow)] = new Endpoint { VolumePercent = Math.Clamp(volumePercent, 0, 100) };
    }

    /// <summary>Volume and mute of the endpoint, both null when the container has none of that flow.</summary>
    public (int? VolumePercent, bool? Muted) GetState(string containerId, AudioFlow flow)
    {
        lock (_endpoints)
            return _endpoints.TryGetValue(Key(containerId, flow), out var e) ? (e.VolumePercent, e.Muted) : (null, null);
    }

    /// <summary>Sets the endpoint's volume, kept within 0-100; the mute flag is left as it is.</summary>
    public void SetVolume(string containerId, AudioFlow flow, int percent)
    {
        lock (_endpoints)
            if (_endpoints.TryGetValue(Key(containerId, flow), out var e))
                e.VolumePercent = Math.Clamp(percent, 0, 100);
    }

    /// <summary>Mutes or unmutes the endpoint, as the user does in the system mixer.</summary>
    public void SetMuted(string containerId, AudioFlow flow, bool muted)
    {
        lock (_endpoints)
            if (_endpoints.TryGetValue(Key(containerId, flow), out var e))
                e.Muted = muted;
    }

    // Container ids are GUID strings; their case carries no meaning.
    private static (string, AudioFlow) Key(string containerId, AudioFlow flow) => (containerId.ToUpperInvariant(), flow);
}
