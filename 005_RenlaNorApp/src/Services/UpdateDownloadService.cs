/*
 * Downloads an update package into its own job folder under the per-user Updates directory, checks
 * its size and SHA-256 against the manifest, and stages a copy of the updater beside it. The job
 * path returned by DownloadAsync is what BeginInstall takes to start the elevated apply step and a
 * non-elevated restart watcher. Small files in the same directory hold a deferred update, the
 * release info saved at install time and the version whose notes were acknowledged. After a
 * restart, TakeInstallationFailure reads the helper's result.json files from the job folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
/// Downloads the installer package after the operator explicitly clicks the
/// update prompt and hands it to the elevated update helper, which replaces
/// the application files.
/// </summary>
public sealed class UpdateDownloadService : IDisposable
{
    // Upper bound for a downloaded package (see IsInstallable).
    private const long MaxDownloadBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// A separate client from the check service's 64 KB-capped one, because this body is streamed
    /// to disk rather than buffered.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(20) };
    private readonly ILogger<UpdateDownloadService> _logger;

    /// <summary>
    /// All state files and job-* folders share this directory, and the path is rebuilt on every
    /// access.
    /// </summary>
    private static string UpdatesDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenlaNor", "Updates");
    private static string DeferredFile => Path.Combine(UpdatesDir, "deferred-update.json");
    private static string PendingNotesFile => Path.Combine(UpdatesDir, "pending-release.json");
    private static string AcknowledgedFile => Path.Combine(UpdatesDir, "release-shown.txt");

    public UpdateDownloadService(ILogger<UpdateDownloadService> logger) => _logger = logger;

    public void Defer(AppUpdateInfo update)
    {
        try
        {
            Directory.CreateDirectory(UpdatesDir);
            // Overwrites any earlier deferral, so only the most recently deferred update is kept.
            File.WriteAllText(DeferredFile, JsonSerializer.Serialize(update));
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not store deferred update"); }
    }

    public AppUpdateInfo? ReadDeferred()
    {
        try
        {
            if (!File.Exists(DeferredFile)) return null;
            var update = JsonSerializer.Deserialize<AppUpdateInfo>(File.ReadAllText(DeferredFile));
            return update is not null
                && UpdateCheckService.IsNewerVersion(typeof(UpdateCheckService).Assembly.GetName().Version, update.Version)
                && UpdateCheckService.IsHttpsUrl(update.DownloadUrl)
                    ? update : null;
        }
        catch { return null; }
    }

    public void ClearDeferred()
    {
        // File.Delete does not throw for a missing file, and any other error is ignored.
        try { File.Delete(DeferredFile); } catch { }
    }

    /// <summary>
    /// Reads pending release info for the running version without marking it
    /// shown. Call <see cref="AcknowledgeReleaseNotes"/> after the user opens
    /// the notes.
    /// </summary>
    public AppUpdateInfo? ReadUnseenReleaseInfo()
    {
        try
        {
            if (!File.Exists(PendingNotesFile)) return null;
            var info = JsonSerializer.Deserialize<AppUpdateInfo>(File.ReadAllText(PendingNotesFile));
            if (info?.Version is null || !Version.TryParse(info.Version, out var v)) return null;
            var running = typeof(UpdateCheckService).Assembly.GetName().Version;
            if (running is null || UpdateCheckService.Normalize(running) != UpdateCheckService.Normalize(v)) return null;
            // The acknowledged file holds a bare version string, compared ordinally with the
            // pending file's version.
            if (File.Exists(AcknowledgedFile)
                && string.Equals(File.ReadAllText(AcknowledgedFile), info.Version, StringComparison.Ordinal))
                return null;
            return info;
        }
        catch { return null; }
    }

    public string? ReadUnseenReleaseNotes()
    {
        var info = ReadUnseenReleaseInfo();
        return info?.GetLocalizedNotes(LocalizationManager.CurrentLanguageCode);
    }

    /// <summary>
    /// Reads and removes the newest helper result written during a previous
    /// installation attempt and returns its error message (at most 250
    /// characters) when that attempt failed.
    /// </summary>
    public string? TakeInstallationFailure()
    {
        try
        {
            if (!Directory.Exists(UpdatesDir)) return null;
            // Folders are scanned newest first, and each result.json is deleted once parsed, so
            // each failure is reported once. A success result is removed and the scan moves on to
            // older folders. A parse error ends the scan with null.
            foreach (var directory in Directory.EnumerateDirectories(UpdatesDir, "job-*")
                .OrderByDescending(Directory.GetCreationTimeUtc))
            {
                var file = Path.Combine(directory, "result.json");
                if (!File.Exists(file)) continue;
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                File.Delete(file);
                if (document.RootElement.TryGetProperty("success", out var success) && !success.GetBoolean())
                {
                    var error = document.RootElement.TryGetProperty("error", out var message)
                        ? message.GetString() : "Unknown installer error";
                    // For example, a 300-character message is cut to its first 250 characters.
                    return error?.Length > 250 ? error[..250] : error;
                }
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not read update result"); }
        return null;
    }

    public void AcknowledgeReleaseNotes()
    {
        try
        {
            // There is no existence check, so a missing pending file throws and is only logged.
            var info = JsonSerializer.Deserialize<AppUpdateInfo>(File.ReadAllText(PendingNotesFile));
            if (info?.Version is not null)
            {
                Directory.CreateDirectory(UpdatesDir);
                File.WriteAllText(AcknowledgedFile, info.Version);
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not mark release notes read"); }
    }

    /// <summary>Downloads, hashes and stages all installer tools without touching files used by the running app.</summary>
    public async Task<string> DownloadAsync(
        AppUpdateInfo update, IProgress<double> progress, CancellationToken ct)
    {
        // IsInstallable requires an HTTPS URL, a 64-hex-digit hash and any given size within 1
        // GiB, so the later hash and size checks always have a manifest value.
        if (!OperatingSystem.IsWindows() || !UpdateCheckService.IsInstallable(update))
            throw new InvalidOperationException("The server did not provide a valid, hash-verified Windows update package.");
        var helper = Path.Combine(AppContext.BaseDirectory, "RenlaNor.Updater.exe");
        if (!File.Exists(helper))
            throw new InvalidOperationException("Updater is not installed. Install the latest bootstrapper once.");
        // The "N" GUID format has no hyphens, and the job- prefix matches the pattern
        // TakeInstallationFailure scans.
        var job = Path.Combine(UpdatesDir, "job-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(job);
        try
        {
            var destination = Path.Combine(job, "payload.zip");
            using var response = await _http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            // The lifted comparison is false when Content-Length is absent, so only a declared
            // oversize fails here.
            if (total > MaxDownloadBytes || update.SizeBytes > MaxDownloadBytes)
                throw new InvalidDataException("Update package exceeds the maximum size.");
            // A value of -1 tells the listener the total is unknown.
            if (total is not > 0) progress.Report(-1);
            await using var remote = await response.Content.ReadAsStreamAsync(ct);
            // CreateNew fails if the file already exists. The brace ends the writer before the
            // file is measured and hashed.
            await using (var local = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
            {
                var buffer = new byte[128 * 1024];
                long bytes = 0;
                int read;
                while ((read = await remote.ReadAsync(buffer, ct)) > 0)
                {
                    bytes += read;
                    // A running count still enforces the cap when the server sent no length or
                    // sends more than it declared.
                    if (bytes > MaxDownloadBytes) throw new InvalidDataException("Update package exceeds the maximum size.");
                    await local.WriteAsync(buffer.AsMemory(0, read), ct);
                    // For example, with a total of 200 MB, 50 MB written reports 25.
                    if (total > 0) progress.Report(Math.Min(100, 100d * bytes / total.Value));
                }
            }
            if (update.SizeBytes is { } expectedSize && new FileInfo(destination).Length != expectedSize)
                throw new InvalidDataException("Downloaded file size differs from update manifest.");
            await using (var local = File.OpenRead(destination))
            {
                // Convert.ToHexString yields uppercase, so the comparison ignores case.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(local, ct));
                if (!hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256 mismatch: downloaded update was rejected.");
            }
            // The apply step runs from this copy inside the job folder, not from the application
            // directory it replaces.
            File.Copy(helper, Path.Combine(job, "RenlaNor.Updater.exe"));

            progress.Report(100);
            return job;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial job folder before
            // rethrowing.
            try { Directory.Delete(job, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Starts the detached elevated update helper and a restart watcher, and lets the caller exit.
    /// Returns false when the user declines elevation.
    /// </summary>
    public bool BeginInstall(string job, AppUpdateInfo update)
    {
        // The trailing separator is trimmed from the directory before it is passed as an argument.
        var app = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var helper = Path.Combine(job, "RenlaNor.Updater.exe");
        var expectedHash = update.Sha256 ?? throw new InvalidOperationException("Missing checksum");
        Process? helperProcess;
        try
        {
            var applyInfo = new ProcessStartInfo
            {
                FileName = helper,
                UseShellExecute = true,
                Verb = "runas",
            };
            applyInfo.ArgumentList.Add("--apply");
            applyInfo.ArgumentList.Add(job);
            applyInfo.ArgumentList.Add(app);
            applyInfo.ArgumentList.Add(expectedHash);
            // The process id lets the helper identify this app process.
            applyInfo.ArgumentList.Add(Environment.ProcessId.ToString());

            // The "runas" verb needs UseShellExecute and brings up the elevation prompt.
            helperProcess = Process.Start(applyInfo);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Win32 error 1223 is the cancelled operation raised when the user declines elevation.
            // The staged job is deleted and false is returned.
            try { Directory.Delete(job, recursive: true); } catch { }
            return false;
        }
        if (helperProcess is null)
            throw new InvalidOperationException("Could not launch installer.");

        // Disposing only releases this handle, and the helper keeps running.
        using (helperProcess)
        {
            // Persist the release info so its notes can be shown after the update.
            Directory.CreateDirectory(UpdatesDir);
            File.WriteAllText(PendingNotesFile, JsonSerializer.Serialize(update));
            // Removing the acknowledgement makes the newly saved notes unseen after the restart.
            File.Delete(AcknowledgedFile);

            // Has the helper relaunch the app once this process has finished
            // exiting and releasing its files.
            var watcher = new ProcessStartInfo
            {
                FileName = helper,
                UseShellExecute = false,
            };
            watcher.ArgumentList.Add("--watch");
            watcher.ArgumentList.Add(job);
            watcher.ArgumentList.Add(app);
            watcher.ArgumentList.Add(Environment.ProcessId.ToString());
            // The watcher receives both this process id and the elevated helper's id.
            watcher.ArgumentList.Add(helperProcess.Id.ToString());
            watcher.WorkingDirectory = job;
            using var w = Process.Start(watcher)
                ?? throw new InvalidOperationException("Could not launch restart watcher.");
            // The deferral is cleared only after both processes have started.
            ClearDeferred();
            return true;
        }
    }

    /// <summary>
    /// Only the HTTP client is disposed, and staged job folders stay on disk.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
