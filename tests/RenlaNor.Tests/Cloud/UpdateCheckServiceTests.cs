/*
 * Loads the application configuration from the shipped settings file, with environment overrides,
 * and checks UpdateCheckService against update manifests published on the local cloud server. A
 * manual check is run before any publish, after a newer version and after an older one. After
 * that, two services are started in the background, one reading the manifest over https and one
 * over plain http, to show that only the https one learns of the release.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using RenlaNor.App;
using RenlaNor.App.Services;
using ConfigurationManager = RenlaNor.App.ConfigurationManager;

namespace RenlaNor.Tests.Cloud;

public sealed class UpdateCheckServiceTests(CloudStandIn cloud)
{
    [Fact]
    public async Task OnlyAReleaseNewerThanTheAppIsOffered()
    {
        // The shipped settings file, with the manifest URL pointed at the stand-in through the environment.
        // The guest session's length is an expiry check that no environment variable may lengthen.
        const string variable = ConfigurationManager.EnvironmentPrefix + "ApiSettings__AppUpdateManifestUrl";
        const string sessionVariable = ConfigurationManager.EnvironmentPrefix + "AppSettings__SessionTimeHours";
        Environment.SetEnvironmentVariable(variable, cloud.Server.HttpsBaseUrl + "updates/manifest.json");
        // An oversized session length is set to show that the environment cannot change
        // SessionTimeHours.
        Environment.SetEnvironmentVariable(sessionVariable, "100000");
        ConfigurationManager config;
        try
        {
            // Load reads the environment at this point, so both variables only need to be set for
            // this call.
            config = ConfigurationManager.Load();
        }
        finally
        {
            // Both variables are cleared even if loading throws, so they cannot leak into other
            // tests.
            Environment.SetEnvironmentVariable(variable, null);
            Environment.SetEnvironmentVariable(sessionVariable, null);
        }
        Assert.Equal(24, AppSettings.SessionTimeHours);
        using var updates = new UpdateCheckService(config, NullLogger<UpdateCheckService>.Instance);
        using var publisher = new HttpClient { BaseAddress = new Uri(cloud.Server.HttpsBaseUrl) };
        // Publish posts a version with a three-byte payload, and EnsureSuccessStatusCode makes a
        // failed publish stop the test.
        async Task Publish(string version) =>
            (await publisher.PostAsync($"updates/publish?version={version}", new ByteArrayContent([1, 2, 3]))).EnsureSuccessStatusCode();

        // With nothing published yet the check reports ManifestMissing rather than an available
        // update.
        var unpublished = await updates.CheckNowAsync();
        await Publish("99.0.0");
        var newer = await updates.CheckNowAsync();
        await Publish("0.9.0");
        var older = await updates.CheckNowAsync();

        Assert.True(unpublished.ManifestMissing);
        Assert.True(newer.Success);
        Assert.Equal("99.0.0", newer.AvailableUpdate?.Version);
        Assert.True(UpdateCheckService.IsInstallable(newer.AvailableUpdate!));
        Assert.True(older.Success);
        // A release with a lower version than the app offers nothing, even though the check itself
        // succeeds.
        Assert.Null(older.AvailableUpdate);

        // The background poll, like the manual check, fetches the manifest over https only.
        var plainHttp = new ConfigurationManager(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiSettings:AppUpdateManifestUrl"] = cloud.Server.HttpBaseUrl + "updates/manifest.json",
        }).Build());
        // This configuration holds only the plain http manifest URL.
        using var unencrypted = new UpdateCheckService(plainHttp, NullLogger<UpdateCheckService>.Instance);
        // 99.0.0 is published again so that the manifest once more offers a newer release to both
        // background services.
        await Publish("99.0.0");
        updates.Start();
        unencrypted.Start();
        // Waits at most 200 × 50 ms = 10 s for the https service to find the release, then 500 ms
        // more so the http service also has time to poll.
        for (var waited = 0; updates.LatestKnownUpdate is null && waited < 200; waited++) await Task.Delay(50);
        await Task.Delay(500);
        Assert.Equal("99.0.0", updates.LatestKnownUpdate?.Version);
        // The http service never learns of the release.
        Assert.Null(unencrypted.LatestKnownUpdate);
    }
}
