/*
 * Describes an available update as deserialized by System.Text.Json, mapping snake_case JSON keys
 * onto nullable properties, and chooses which release notes to show for a language code.
 */
using System.Text.Json.Serialization;

namespace RenlaNor.App.Models;

public sealed class AppUpdateInfo
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("size_bytes")]
    public long? SizeBytes { get; set; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; set; }

    [JsonPropertyName("release_notes_uk")]
    public string? ReleaseNotesUk { get; set; }

    [JsonPropertyName("release_notes_en")]
    public string? ReleaseNotesEn { get; set; }

    public string GetLocalizedNotes(string? languageCode)
    {
        // Any code starting with uk in any case, such as uk-UA, reads the Ukrainian notes; blank
        // Ukrainian notes fall back to the general notes, and the result is never null.
        if (languageCode?.StartsWith("uk", StringComparison.OrdinalIgnoreCase) == true)
            return string.IsNullOrWhiteSpace(ReleaseNotesUk) ? ReleaseNotes ?? string.Empty : ReleaseNotesUk;
        // Every other language reads the English notes, falling back to the general
        // notes when they are absent.
        return string.IsNullOrWhiteSpace(ReleaseNotesEn) ? ReleaseNotes ?? string.Empty : ReleaseNotesEn;
    }
}
