using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.Memory;
using System.Reflection;

namespace RenlaNor.DeviceHost.Helpers;

/// <summary>
/// Resolves DeviceHost's `appsettings*.json` from embedded resources instead of loose files.
/// </summary>
internal static class EmbeddedAppSettings
{
    internal const string ResourcePrefix = "RenlaNor.DeviceHost.";

    /// <summary>
    /// Replaces the registered `appsettings*.json` file sources with the embedded copies,
    /// in place, so sources registered after them (such as environment variables and the
    /// command line) still win over the embedded values.
    /// </summary>
    public static void UseEmbeddedAppSettings(this IConfigurationBuilder configuration, string environmentName)
    {
        IList<IConfigurationSource> sources = configuration.Sources;
        // If no appsettings source is registered, the embedded files go at the end and take
        // precedence over every existing source.
        int index = sources.Count;
        // Walking backwards keeps the indexes still to be visited valid after each RemoveAt, and
        // it leaves index at the position of the earliest removed source.
        for (int i = sources.Count - 1; i >= 0; i--)
        {
            if (sources[i] is JsonConfigurationSource json
                && json.Path?.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase) == true)
            {
                sources.RemoveAt(i);
                index = i;
            }
        }

        // The base file is required, so a build without it fails at startup rather than running
        // with no settings.
        sources.Insert(index, Load("appsettings.json")
            ?? throw new InvalidOperationException($"Embedded resource {ResourcePrefix}appsettings.json is missing from the build."));

        MemoryConfigurationSource? environmentSettings = Load($"appsettings.{environmentName}.json");
        if (environmentSettings is not null)
        {
            // Placed right after the base file so that environment values override base values,
            // while later sources still override both.
            sources.Insert(index + 1, environmentSettings);
        }
    }

    internal static MemoryConfigurationSource? Load(string fileName)
    {
        using Stream? stream = typeof(EmbeddedAppSettings).Assembly.GetManifestResourceStream(ResourcePrefix + fileName);
        if (stream is null)
        {
            return null;
        }

        // The JSON is read eagerly into a list of key and value pairs, so the stream can be
        // disposed when the method returns.
        IConfigurationRoot resource = new ConfigurationBuilder().AddJsonStream(stream).Build();
        return new MemoryConfigurationSource
        {
            InitialData = resource.AsEnumerable().ToList()
        };
    }
}
