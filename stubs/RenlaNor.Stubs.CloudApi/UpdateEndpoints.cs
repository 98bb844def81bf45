// Stand-in for the cloud's release feed: a release is published to it (version, notes, package bytes), and it serves
// the App's update manifest for the latest one and the package itself, over https.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RenlaNor.Stubs.CloudApi;

internal static class UpdateEndpoints
{
    public static void Map(WebApplication app, CloudState state)
    {
        // POST updates/publish?version=2.0.0&notes=…&notes_uk=…&notes_en=… with the package as the raw body.
        app.MapPost("updates/publish", async (HttpRequest request) =>
        {
            var version = request.Query["version"].ToString();
            if (!Version.TryParse(version, out _)) return Reply.Fail(400, "INVALID_VERSION");
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var payload = buffer.ToArray();
            if (payload.Length == 0) return Reply.Fail(400, "PAYLOAD_REQUIRED");
            lock (state.Gate)
                state.LatestRelease = new Release
                {
                    Version = version, Payload = payload, Sha256 = Convert.ToHexStringLower(SHA256.HashData(payload)),
                    Notes = request.Query["notes"], NotesUk = request.Query["notes_uk"], NotesEn = request.Query["notes_en"],
                };
            return Reply.Ok();
        });

        app.MapGet("updates/manifest.json", () =>
        {
            lock (state.Gate)
            {
                if (state.LatestRelease is not { } release) return Results.NotFound();
                return Results.Json(new JsonObject
                {
                    ["version"] = release.Version,
                    ["download_url"] = $"{state.HttpsBaseUrl}updates/payload/{release.Version}.zip",
                    ["sha256"] = release.Sha256, ["size_bytes"] = release.Payload.LongLength,
                    ["release_notes"] = release.Notes, ["release_notes_uk"] = release.NotesUk, ["release_notes_en"] = release.NotesEn,
                });
            }
        });

        app.MapGet("updates/payload/{version}.zip", (string version) =>
        {
            lock (state.Gate)
                return state.LatestRelease is { } release && release.Version == version
                    ? Results.Bytes(release.Payload, "application/zip")
                    : Results.NotFound();
        });
    }
}
