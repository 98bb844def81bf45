using System.ComponentModel;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models.Settings;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// The audio section of a headset: output and microphone volume, as the catalogue's
/// supported_audio_settings name them. With the OperatingSystem volume target the sliders show and
/// set the OS audio endpoints of the card's AudioContainerId and follow changes made there; the
/// levels are stored per device either way.
/// </summary>
public partial class DeviceDetailsViewModel
{
    private const string OutputVolumeKey = "OutputVolume";
    private const string MicrophoneVolumeKey = "MicrophoneVolume";
    private const int AudioApplyDebounceMs = 250;
    private static readonly TimeSpan VolumeTrackInterval = TimeSpan.FromSeconds(1);

    private MouseSettingViewModel? _outputVolumeSetting;
    private MouseSettingViewModel? _microphoneVolumeSetting;

    public bool IsAudioSectionVisible => _activeSection == NavSection.Audio;

    public MouseSettingViewModel? OutputVolumeSetting
    {
        get => _outputVolumeSetting;
        private set => SetAudioSetting(ref _outputVolumeSetting, value);
    }

    public MouseSettingViewModel? MicrophoneVolumeSetting
    {
        get => _microphoneVolumeSetting;
        private set => SetAudioSetting(ref _microphoneVolumeSetting, value);
    }

    private void SetAudioSetting(ref MouseSettingViewModel? field, MouseSettingViewModel? value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (field is { } old) old.PropertyChanged -= OnAudioSettingChanged;
        if (SetProperty(ref field, value, name) && value is not null) value.PropertyChanged += OnAudioSettingChanged;
    }

    /// <summary>Builds the sliders for <paramref name="card"/>: the OS level where its endpoint answers, else the stored one.</summary>
    private async Task LoadAudioAsync(DeviceCardViewModel card)
    {
        var version = ++_audioRebuildVersion;
        var (vid, pid, key) = SettingsIdentity(card);
        var stored = card.SupportedAudioSettings.Count > 0 ? await _settings.LoadAudioSettingsAsync(vid, pid, key) : null;
        if (version != _audioRebuildVersion) return;
        OutputVolumeSetting = CreateAudioSetting(card, OutputVolumeKey, stored?.OutputVolume);
        MicrophoneVolumeSetting = CreateAudioSetting(card, MicrophoneVolumeKey, stored?.MicrophoneVolume);
        if (OutputVolumeSetting is null && MicrophoneVolumeSetting is null) return;
        await ReadEndpointVolumesAsync();
        if (_volumeTrackTimer is null)
        {
            _volumeTrackTimer = new DispatcherTimer { Interval = VolumeTrackInterval };
            _volumeTrackTimer.Tick += async (_, _) => await ReadEndpointVolumesAsync();
            _volumeTrackTimer.Start();
        }
    }

    private static MouseSettingViewModel? CreateAudioSetting(DeviceCardViewModel card, string key, int? value)
    {
        if (!card.SupportedAudioSettings.Contains(key) || MouseSettingViewModel.Create(key) is not { } setting)
            return null;
        if (value is { } v) setting.Value = Math.Clamp(v, setting.Min, setting.Max);
        return setting;
    }

    /// <summary>The OS endpoint id the sliders drive, or null when the levels go nowhere but storage.</summary>
    private string? AudioEndpointId(DeviceCardViewModel? card) =>
        card is { AudioVolumeTarget: AudioVolumeTarget.OperatingSystem, AudioContainerId.Length: > 0 } ? card.AudioContainerId : null;

    /// <summary>
    /// Takes the OS levels into the sliders. An endpoint that answers null (none for that
    /// container) leaves its slider as it is; a pending write of the user's is not overtaken.
    /// Stops tracking once the page shows no audio device.
    /// </summary>
    private async Task ReadEndpointVolumesAsync()
    {
        if (_device is not { SupportedAudioSettings.Count: > 0 } card)
        {
            _volumeTrackTimer?.Stop();
            _volumeTrackTimer = null;
            return;
        }
        if (AudioEndpointId(card) is not { } id) return;
        var version = _audioRebuildVersion;
        try
        {
            var output = OutputVolumeSetting is null ? null : await _audioEndpoints.GetOutputVolumeAsync(id);
            var microphone = MicrophoneVolumeSetting is null ? null : await _audioEndpoints.GetMicrophoneVolumeAsync(id);
            if (version != _audioRebuildVersion || _audioDebounceCts is not null) return;
            _suppressAudioSave = true;
            if (output is { } o && OutputVolumeSetting is { } outputSetting) outputSetting.Value = o;
            if (microphone is { } m && MicrophoneVolumeSetting is { } microphoneSetting) microphoneSetting.Value = m;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the audio levels of {Device} failed.", card.Name);
        }
        finally
        {
            _suppressAudioSave = false;
        }
    }

    /// <summary>A slider moved: the levels are stored, and after a short pause set on the OS endpoints.</summary>
    private void OnAudioSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MouseSettingViewModel.Value) || _suppressAudioSave || _device is not { } card) return;
        var payload = new AudioSettingsPayload(
            OutputVolumeSetting is { } o ? (int)Math.Round(o.Value) : null,
            MicrophoneVolumeSetting is { } m ? (int)Math.Round(m.Value) : null);
        var (vid, pid, key) = SettingsIdentity(card);
        _ = _settings.SaveAudioSettingsAsync(vid, pid, key, payload);
        _audioDebounceCts?.Cancel();
        var cts = _audioDebounceCts = new CancellationTokenSource();
        _ = WriteEndpointVolumesAsync(card, payload, cts);
    }

    private async Task WriteEndpointVolumesAsync(DeviceCardViewModel card, AudioSettingsPayload payload, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(AudioApplyDebounceMs, cts.Token);
            // The Device target has no volume write of its own in the device service: the levels stay stored only.
            if (AudioEndpointId(card) is not { } id) return;
            if (payload.OutputVolume is { } output) await _audioEndpoints.SetOutputVolumeAsync(id, output, cts.Token);
            if (payload.MicrophoneVolume is { } microphone) await _audioEndpoints.SetMicrophoneVolumeAsync(id, microphone, cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Setting the audio levels of {Device} failed.", card.Name);
        }
        finally
        {
            if (ReferenceEquals(_audioDebounceCts, cts)) _audioDebounceCts = null;
        }
    }
}
