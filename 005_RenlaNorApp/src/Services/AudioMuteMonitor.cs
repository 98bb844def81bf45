using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Services;

/// <summary>
/// Keeps the speaker and microphone mute flags of audio-capable cards in step with their OS audio
/// endpoints, matched by the card's AudioContainerId. Track is called on the UI thread with the
/// current cards; Stop ends the polling until the next Track.
/// </summary>
public sealed class AudioMuteMonitor
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IAudioEndpointService _endpoints;
    private readonly ILogger<AudioMuteMonitor> _logger;
    private List<DeviceCardViewModel> _cards = [];
    private DispatcherTimer? _timer;
    private bool _polling;

    public AudioMuteMonitor(IAudioEndpointService endpoints, ILogger<AudioMuteMonitor> logger)
    {
        _endpoints = endpoints;
        _logger = logger;
    }

    /// <summary>Replaces the tracked cards with the audio-capable ones among <paramref name="cards"/>.</summary>
    public void Track(IEnumerable<DeviceCardViewModel> cards)
    {
        _cards = cards.Where(c => c.SupportedAudioSettings.Count > 0).ToList();
        if (_cards.Count == 0)
        {
            Stop();
            return;
        }
        if (_timer is null)
        {
            _timer = new DispatcherTimer { Interval = PollInterval };
            _timer.Tick += async (_, _) => await PollOnceAsync();
            _timer.Start();
        }
        _ = PollOnceAsync();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>
    /// Reads both endpoints of every tracked, connected card once. "No endpoint" (null) shows as
    /// not muted; a poll still running skips the next one.
    /// </summary>
    internal async Task PollOnceAsync()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            foreach (var card in _cards.ToList())
            {
                if (!card.Connected || string.IsNullOrEmpty(card.AudioContainerId))
                {
                    card.IsAudioOutMuted = false;
                    card.IsAudioInMuted = false;
                    continue;
                }
                try
                {
                    card.IsAudioOutMuted = await _endpoints.GetOutputMutedAsync(card.AudioContainerId) == true;
                    card.IsAudioInMuted = await _endpoints.GetMicrophoneMutedAsync(card.AudioContainerId) == true;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Reading the mute state of {Device} failed.", card.Name);
                }
            }
        }
        finally
        {
            _polling = false;
        }
    }
}
