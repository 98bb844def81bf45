// Stand-in for the RenlaNor cloud API server, which can't be had here. It serves, on 127.0.0.1 only, what the App
// calls: accounts and sign-in tokens, profile and avatar, contact-us, forgotten password, the sync of macros,
// presets, preferences, device state, device roster and notifications with updated_at checks, and the update
// manifest and payload over https. Everything is kept in memory for the life of the process.
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace RenlaNor.Stubs.CloudApi;

public sealed class CloudApiOptions
{
    /// <summary>Plain-http port of the API; 0 takes a free one.</summary>
    public int Port { get; set; }

    /// <summary>Https port (API, update manifest and payload); 0 takes a free one.</summary>
    public int HttpsPort { get; set; }

    /// <summary>Put the run's certificate in the current user's Root store while the server runs.</summary>
    public bool Trust { get; set; }

    public static CloudApiOptions Parse(string[] args)
    {
        var options = new CloudApiOptions { Port = 5080, HttpsPort = 5443 };
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--https-port": options.HttpsPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--trust": options.Trust = true; break;
                default: throw new ArgumentException($"Unknown argument {args[i]}.");
            }
        }
        return options;
    }
}

public sealed class CloudApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly X509Certificate2 _certificate;
    private readonly bool _trusted;

    private CloudApiServer(WebApplication app, X509Certificate2 certificate, bool trusted)
    {
        _app = app;
        _certificate = certificate;
        _trusted = trusted;
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        HttpBaseUrl = addresses.First(a => a.StartsWith("http:", StringComparison.Ordinal)) + "/";
        HttpsBaseUrl = addresses.First(a => a.StartsWith("https:", StringComparison.Ordinal)) + "/";
    }

    /// <summary>e.g. <c>http://127.0.0.1:5080/</c>, with the trailing slash the App's base URL keeps.</summary>
    public string HttpBaseUrl { get; }

    public string HttpsBaseUrl { get; }

    public static async Task<CloudApiServer> StartAsync(CloudApiOptions options)
    {
        var certificate = DevCertificate.Create();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, options.Port);
            kestrel.Listen(IPAddress.Loopback, options.HttpsPort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        var state = new CloudState(TimeSpan.FromDays(30));
        AccountEndpoints.Map(app, state);
        SyncEndpoints.Map(app, state);
        UpdateEndpoints.Map(app, state);
        await app.StartAsync();
        if (options.Trust) DevCertificate.Trust(certificate, true);
        var server = new CloudApiServer(app, certificate, options.Trust);
        state.HttpsBaseUrl = server.HttpsBaseUrl;
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        if (_trusted) DevCertificate.Trust(_certificate, false);
        await _app.StopAsync();
        await _app.DisposeAsync();
        _certificate.Dispose();
    }
}

/// <summary>Answers in the API's envelope: <c>{"success":true,…}</c> or <c>{"success":false,"error",…}</c>.</summary>
internal static class Reply
{
    public static IResult Ok(JsonObject? extra = null)
    {
        var body = extra ?? new JsonObject();
        body["success"] = true;
        return Results.Json(body);
    }

    public static IResult Fail(int status, string code, string? message = null) =>
        Results.Json(new JsonObject { ["success"] = false, ["error"] = code, ["message"] = message ?? code }, statusCode: status);

    /// <summary>A 400 carrying every failed field; the first code stands at the top.</summary>
    public static IResult Invalid(List<(string Field, string Code)> errors)
    {
        var list = new JsonArray();
        foreach (var (field, code) in errors)
            list.Add(new JsonObject { ["field"] = field, ["error"] = code, ["message"] = code });
        return Results.Json(new JsonObject
        {
            ["success"] = false, ["error"] = errors[0].Code, ["message"] = errors[0].Code, ["errors"] = list,
        }, statusCode: 400);
    }

    public static async Task<JsonObject?> BodyAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static string Str(JsonObject body, string name) =>
        body[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : string.Empty;

    public static int Int(JsonObject body, string name) =>
        body[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
}
