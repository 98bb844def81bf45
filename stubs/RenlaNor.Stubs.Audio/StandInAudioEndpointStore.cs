// Stands in for the operating system's audio endpoints (Windows audio, matched by device
// container id): each container may have a render (output) and a capture (microphone) endpoint,
// each with a scalar volume 0-100 and a mute flag, held in memory (and, for the App's stand-in start, in a
// file, as the OS keeps them past the App). A container with no endpoint of
// a flow answers null, never 0 or "not muted", and a write to it changes nothing.
using System.Text.Json;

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

    private sealed record SavedEndpoint(string ContainerId, AudioFlow Flow, int VolumePercent, bool Muted);

    /// <summary>
    /// The stand-in Cosmo headset's container id. The App takes a Bluetooth headset's device id as its
    /// container, so this is also the id the DeviceHost's stand-in Bluetooth pairs the Cosmo under
    /// (VID&amp;PID name the catalogue's Cosmo).
    /// </summary>
    public const string CosmoContainerId = @"BTHENUM\{0000111e-0000-1000-8000-00805f9b34fb}_VID&00020d8c_PID&0334\7&2c4e1f0&0&1";

    private readonly Dictionary<(string ContainerId, AudioFlow Flow), Endpoint> _endpoints = new();
    private readonly string? _stateFile;

    public StandInAudioEndpointStore()
    {
    }

    private StandInAudioEndpointStore(string stateFile)
    {
        _stateFile = stateFile;
        if (!File.Exists(stateFile)) return;
        foreach (var e in JsonSerializer.Deserialize<List<SavedEndpoint>>(File.ReadAllText(stateFile)) ?? [])
            _endpoints[Key(e.ContainerId, e.Flow)] = new Endpoint { VolumePercent = e.VolumePercent, Muted = e.Muted };
    }

    /// <summary>
    /// The store the App starts with under `-p:StandIns=true`: the stand-in Cosmo's render and capture
    /// endpoints, kept in a file in the temporary folder so that, as the OS's own do, they and their
    /// levels outlive the App.
    /// </summary>
    public static StandInAudioEndpointStore CreateDefault()
    {
        var store = new StandInAudioEndpointStore(Path.Combine(Path.GetTempPath(), "RenlaNor.StandInAudioEndpoints.json"));
        foreach (var flow in new[] { AudioFlow.Render, AudioFlow.Capture })
            if (store.GetState(CosmoContainerId, flow).VolumePercent is null)
                store.Connect(CosmoContainerId, flow, 50);
        return store;
    }

    /// <summary>A device's endpoint of <paramref name="flow"/> appears (it is plugged in or pairs), unmuted.</summary>
    public void Connect(string containerId, AudioFlow flow, int volumePercent)
    {
        lock (_endpoints)
        {
            _endpoints[Key(containerId, flow)] = new Endpoint { VolumePercent = Math.Clamp(volumePercent, 0, 100) };
            Save();
        }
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
            {
                e.VolumePercent = Math.Clamp(percent, 0, 100);
                Save();
            }
    }

    /// <summary>Mutes or unmutes the endpoint, as the user does in the system mixer.</summary>
    public void SetMuted(string containerId, AudioFlow flow, bool muted)
    {
        lock (_endpoints)
            if (_endpoints.TryGetValue(Key(containerId, flow), out var e))
            {
                e.Muted = muted;
                Save();
            }
    }

    // Called under the lock.
    private void Save()
    {
        if (_stateFile is not null)
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(
                _endpoints.Select(p => new SavedEndpoint(p.Key.ContainerId, p.Key.Flow, p.Value.VolumePercent, p.Value.Muted))));
    }

    // Container ids (GUID strings, or a Bluetooth headset's device id) carry no meaning in their case.
    private static (string, AudioFlow) Key(string containerId, AudioFlow flow) => (containerId.ToUpperInvariant(), flow);
}
