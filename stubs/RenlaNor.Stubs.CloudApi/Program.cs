// Stand-in for the RenlaNor cloud API server: see CloudApiServer.cs.
// Usage: dotnet run --project stubs/RenlaNor.Stubs.CloudApi -- --port 5080 --https-port 5443 [--trust]
using RenlaNor.Stubs.CloudApi;

var options = CloudApiOptions.Parse(args);
await using var server = await CloudApiServer.StartAsync(options);
Console.WriteLine($"Cloud API stand-in on {server.HttpBaseUrl} and {server.HttpsBaseUrl} (Ctrl+C stops it).");
// Ctrl+C or SIGTERM ends the wait; disposing then takes the certificate out of the Root store again.
await server.WaitForShutdownAsync();
