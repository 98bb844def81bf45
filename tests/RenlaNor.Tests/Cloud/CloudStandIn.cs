using RenlaNor.App;
using RenlaNor.App.Services;
using RenlaNor.Stubs.CloudApi;

// One stand-in for the run: .NET rereads the trusted roots only every few seconds, so its certificate is trusted
// once, before any test makes a TLS connection.
[assembly: AssemblyFixture(typeof(RenlaNor.Tests.Cloud.CloudStandIn))]

namespace RenlaNor.Tests.Cloud;

/// <summary>The cloud API stand-in on free 127.0.0.1 ports, its certificate trusted while it runs.</summary>
public sealed class CloudStandIn : IAsyncLifetime
{
    public CloudApiServer Server { get; private set; } = null!;

    public async ValueTask InitializeAsync() =>
        Server = await CloudApiServer.StartAsync(new CloudApiOptions { Trust = true });

    public ValueTask DisposeAsync() => Server.DisposeAsync();

    public ApiHttpClient NewClient() => new(new ApiSettings { UsersApiBaseUrl = Server.HttpBaseUrl });

    /// <summary>Registers a fresh account and signs it in.</summary>
    public async Task<(string Email, string Token, int CustomerId)> SignedInAsync(AuthApiService auth)
    {
        var email = $"u{Guid.NewGuid():N}@example.test";
        await auth.RegisterAsync(email, "Passw0rd", "n" + Guid.NewGuid().ToString("N")[..12], true, false);
        var login = await auth.LoginAsync(email, "Passw0rd");
        return (email, login.Token!, login.Data!.CustomerId);
    }
}
