using System.Globalization;
using Microsoft.Extensions.Configuration;
using RenlaNor.App.Services;

namespace RenlaNor.App;

/// <summary>
/// The App's settings: appsettings.json shipped beside the executable, then for <c>ApiSettings</c> environment
/// variables prefixed <c>RENLANOR_</c> (e.g. <c>RENLANOR_ApiSettings__UsersApiBaseUrl</c>), which win.
/// </summary>
public sealed class ConfigurationManager
{
    public const string EnvironmentPrefix = "RENLANOR_";

    public ApiSettings ApiSettings { get; }

    public ConfigurationManager(IConfiguration configuration)
    {
        var api = configuration.GetSection("ApiSettings");
        ApiSettings = new ApiSettings
        {
            UsersApiBaseUrl = api["UsersApiBaseUrl"] ?? string.Empty,
            AppUpdateManifestUrl = string.IsNullOrWhiteSpace(api["AppUpdateManifestUrl"]) ? null : api["AppUpdateManifestUrl"],
        };

        var app = configuration.GetSection("AppSettings");
        if (int.TryParse(app["SessionTimeHours"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours))
            AppSettings.SessionTimeHours = hours;
        if (int.TryParse(app["SessionExpiryWarningMinutes"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
            AppSettings.SessionExpiryWarningMinutes = minutes;
    }

    /// <summary>
    /// Reads appsettings.json from <paramref name="baseDirectory"/> (the App's folder by default) and the environment.
    /// The guest session's length is an expiry check: only the shipped file sets it, no environment variable.
    /// </summary>
    public static ConfigurationManager Load(string? baseDirectory = null)
    {
        var file = new ConfigurationBuilder()
            .SetBasePath(baseDirectory ?? AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();
        var environment = new ConfigurationBuilder().AddEnvironmentVariables(EnvironmentPrefix).Build();
        return new(new ConfigurationBuilder()
            .AddConfiguration(file)
            .AddInMemoryCollection(environment.GetSection("ApiSettings").AsEnumerable().Where(p => p.Value is not null))
            .Build());
    }
}
