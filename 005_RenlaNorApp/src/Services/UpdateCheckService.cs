using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
/// Outcome of an on-demand (manual) update check from the settings panel.
/// <paramref name="Success"/> is false on any failure (no manifest URL, network
/// error, malformed manifest) so callers can show a simple "couldn't check" state.
/// <paramref name="ManifestMissing"/> is true when the server returned HTTP 404.
/// </summary>
public readonly record struct UpdateManualCheckResult(
    bool Success,
    AppUpdateInfo? AvailableUpdate,
    bool ManifestMissing = false);

/// <summary>
/// Polls the server's version manifest and notifies a subscriber when a newer
/// desktop build is available. Started once at app launch, errors are
/// swallowed and retried at the next tick, and every event is marshalled onto
/// the UI thread.
/// </summary>
public sealed class UpdateCheckService : IDisposable
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The manifest is a small JSON document; 64 KiB caps the buffered body, so a larger response
    /// fails the request instead of being read into memory.
    /// </summary>
    private const long MaxManifestBytes = 64 * 1024;

    private readonly HttpClient _http = new()
    {
        Timeout = RequestTimeout,
        MaxResponseContentBufferSize = MaxManifestBytes,
    };
    private readonly ILogger<UpdateCheckService> _logger;
    private readonly string _manifestUrl;
    private readonly Version? _runningVersion;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Initial count 0 and maximum 1, so several network-up events between polls collapse into one
    /// early check.
    /// </summary>
    private readonly SemaphoreSlim _reconnectSignal = new(0, 1);
    private Task? _pollTask;
    private string? _lastAnnouncedVersion;

    /// <summary>
    /// Fires (on the UI thread) once for each newer version observed.
    /// </summary>
    public event Action<AppUpdateInfo>? UpdateAvailable;

    /// <summary>
    /// Most recent newer manifest observed online, including versions already announced.
    /// </summary>
    public AppUpdateInfo? LatestKnownUpdate { get; private set; }

    public UpdateCheckService(ConfigurationManager config, ILogger<UpdateCheckService> logger)
    {
        _logger = logger;
        _manifestUrl = config.ApiSettings.AppUpdateManifestUrl;
        _runningVersion = typeof(UpdateCheckService).Assembly.GetName().Version;
    }

    /// <summary>
    /// Performs a single on-demand check, independent of the background poll.
    /// Shares this service's <see cref="_http"/> client and reports an HTTP 404
    /// as a missing manifest.
    /// </summary>
    public async Task<UpdateManualCheckResult> CheckNowAsync()
    {
        // A configured but non-HTTPS URL is reported as a failed check instead of being fetched
        // over plain HTTP.
        if (string.IsNullOrWhiteSpace(_manifestUrl) || !IsHttpsUrl(_manifestUrl))
            return new(Success: false, AvailableUpdate: null);

        try
        {
            var manifestJson = await _http.GetStringAsync(_manifestUrl, _cts.Token);
            var manifest = TryParseManifest(manifestJson);

            // A manifest whose "version" field isn't a valid System.Version
            // can't be compared, so it is reported as a failed check rather
            // than as "no update".
            if (manifest is null || !Version.TryParse(manifest.Version, out _))
                return new(Success: false, AvailableUpdate: null);

            // Unlike the background poll, this path does not update LatestKnownUpdate and does not
            // raise UpdateAvailable.
            var available = IsNewerVersion(_runningVersion, manifest.Version) ? manifest : null;
            return new(Success: true, AvailableUpdate: available);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogInformation("Update manifest is missing (HTTP 404): {ManifestUrl}", _manifestUrl);
            return new(Success: false, AvailableUpdate: null, ManifestMissing: true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Manual update check failed");
            return new(Success: false, AvailableUpdate: null);
        }
    }

    public void Start()
    {
        if (string.IsNullOrWhiteSpace(_manifestUrl) || !IsHttpsUrl(_manifestUrl))
        {
            _logger.LogDebug("Update check disabled: AppUpdateManifestUrl is not configured as an HTTPS URL.");
            return;
        }

        // Start is idempotent; a second call would otherwise subscribe the network handler twice
        // and run two poll loops.
        if (_pollTask is not null)
            return;

        _logger.LogDebug("Update check started against {ManifestUrl}.", _manifestUrl);
        // The loop gets its own copy of the URL and the token, so it does not read instance fields
        // after Dispose.
        var url = _manifestUrl;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        _pollTask = Task.Run(() => PollLoopAsync(url, _cts.Token));
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs args)
    {
        // Only a transition to available wakes the poll, and never after Dispose has cancelled the
        // service.
        if (!args.IsAvailable || _cts.IsCancellationRequested)
            return;

        try
        {
            // The check and the Release are not atomic, so two concurrent events can both see
            // zero; the second Release then throws and is caught below.
            if (_reconnectSignal.CurrentCount == 0)
                _reconnectSignal.Release();
        }
        catch (SemaphoreFullException)
        {
            // The update poll was already signalled.
        }
    }

    private async Task PollLoopAsync(string url, CancellationToken ct)
    {
        try
        {
            // The first check waits a few seconds so it does not compete with app startup.
            await Task.Delay(InitialDelay, ct);

            while (!ct.IsCancellationRequested)
            {
                await CheckOnceAsync(url, ct);
                // Sleeps up to 15 minutes, but returns early when the network comes back; the bool
                // result is ignored because both cases lead to the next check.
                await _reconnectSignal.WaitAsync(PollInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown.
        }
    }

    private async Task CheckOnceAsync(string url, CancellationToken ct)
    {
        AppUpdateInfo? manifest = null;
        try
        {
            var manifestJson = await _http.GetStringAsync(url, ct);
            manifest = TryParseManifest(manifestJson);

            if (manifest is null)
            {
                _logger.LogDebug("Update manifest at {ManifestUrl} is malformed; skipping.", url);
                return;
            }

            var manifestVersion = manifest.Version;

            // Only act when the manifest advertises a strictly newer build;
            // anything else (equal, older, or an unparsable version) leaves the
            // running app unprompted.
            if (manifestVersion is null || !IsNewerVersion(_runningVersion, manifestVersion))
                return;

            // Recorded before the announcement filter, so it stays current even when the version
            // was already announced.
            LatestKnownUpdate = manifest;

            // Each distinct version gets one announcement; repeat polls that
            // return the same manifest stay silent.
            if (!ShouldAnnounce(_lastAnnouncedVersion, manifestVersion))
                return;

            _lastAnnouncedVersion = manifestVersion;
            _logger.LogDebug("Update {Version} available (running {Running}).", manifestVersion, _runningVersion);

            // Marshal the update prompt onto the UI thread.
            Dispatcher.UIThread.Post(() => UpdateAvailable?.Invoke(manifest));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Update check against {ManifestUrl} failed; skipping.", url);
        }
    }

    /// <summary>
    /// Deserializes the manifest body. Returns null if the JSON is malformed,
    /// the object lacks the mandatory "version" field, or "downloadUrl" is not
    /// an absolute HTTPS URL.
    /// </summary>
    internal static AppUpdateInfo? TryParseManifest(string json)
    {
        try
        {
            var info = JsonSerializer.Deserialize<AppUpdateInfo>(json);
            return info is not null
                && !string.IsNullOrWhiteSpace(info.Version)
                && IsHttpsUrl(info.DownloadUrl)
                    ? info
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Relative URLs and any scheme other than https, including http, are rejected.
    /// </summary>
    internal static bool IsHttpsUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// True when <paramref name="manifestVersion"/> parses as a .NET version
    /// strictly greater than <paramref name="running"/>, treating a missing
    /// build/revision as zero. Returns false for an unparsable version or an
    /// equal/older one.
    /// </summary>
    internal static bool IsNewerVersion(Version? running, string manifestVersion)
    {
        if (running is null || !Version.TryParse(manifestVersion, out var remote))
            return false;

        // Without normalizing, 1.2 has Build -1 and would compare lower than 1.2.0, so a manifest
        // "1.2.0" would look newer than a running 1.2.
        return Normalize(remote) > Normalize(running);
    }

    internal static Version Normalize(Version version) => new(
        version.Major,
        version.Minor,
        Math.Max(0, version.Build),
        Math.Max(0, version.Revision));

    /// <summary>
    /// Models received from the network must have complete installer binding
    /// before any UI/logging/action logic trusts <c>downloadUrl</c> or
    /// <c>sha256</c>. A given size must be positive and at most 1&#160;GiB.
    /// </summary>
    internal static bool IsInstallable(AppUpdateInfo update) =>
        IsHttpsUrl(update.DownloadUrl)
        && update.Sha256 is { Length: 64 } hash
        && hash.All(Uri.IsHexDigit)
        && (update.SizeBytes is null || update.SizeBytes is > 0 and <= 1024L * 1024 * 1024);

    /// <summary>
    /// Decides whether an update announcement should fire, given the version
    /// last announced for this service instance (null if none yet).
    /// </summary>
    internal static bool ShouldAnnounce(string? lastAnnouncedVersion, string manifestVersion) =>
        !string.Equals(lastAnnouncedVersion, manifestVersion, StringComparison.Ordinal);

    public void Dispose()
    {
        // Unsubscribed first so a network event arriving during disposal does not touch the
        // disposed semaphore.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        _cts.Cancel();
        _cts.Dispose();
        _http.Dispose();
    }
}
