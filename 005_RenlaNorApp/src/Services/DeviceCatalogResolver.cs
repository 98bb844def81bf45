using Grpc.Core;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.Services;

/// <summary>
///     Fetches one device's server-side catalog entry (artwork, image scale, classification) over gRPC. The channel
///     is opened on first use and disposed with the resolver. Cancellation is passed on to the caller; any other
///     failure is logged and answered with no entry.
/// </summary>
public sealed class DeviceCatalogResolver : IDeviceCatalogResolver, IDisposable
{
    private readonly ILogger<DeviceCatalogResolver> _logger;
    private readonly object _gate = new();

    private global::Grpc.Net.Client.GrpcChannel? _channel;
    private RenlaNor.GrpcDependencies.Device.Device.DeviceClient? _client;
    private bool _disposed;

    public DeviceCatalogResolver(ILogger<DeviceCatalogResolver> logger) => _logger = logger;

    public async Task<DeviceCatalogEntry?> ResolveAsync(int vendorId, int productId, CancellationToken ct = default)
    {
        try
        {
            RenlaNor.GrpcDependencies.Device.Device.DeviceClient? client;
            // The dispose check and lazy creation share one gate, so no channel is created after
            // Dispose and at most one is ever created.
            lock (_gate)
            {
                if (_disposed)
                {
                    return null;
                }

                // The channel is assigned only while the client is still null, so one channel
                // backs the client for the resolver's lifetime.
                client = _client ??= new RenlaNor.GrpcDependencies.Device.Device.DeviceClient(_channel =
                                                                 DeviceHostConnection.CreateChannel());
            }

            if (client is null)
            {
                return null;
            }

            // Called outside the lock, so concurrent lookups do not wait on each other.
            var response = await client.GetDeviceCatalogEntryAsync(
                               new GetDeviceCatalogEntryRequest {VendorId = vendorId, ProductId = productId},
                               cancellationToken: ct);

            // An entry that was not found answers null, just like a failed lookup.
            return response.Found ? response.CatalogEntry : null;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of being logged as a failure.
            throw;
        }
        catch (Exception ex)
        {
            // Host unavailable: the caller keeps its locally scanned values.
            _logger.LogWarning(ex,
                "Catalog lookup for {VendorId:X4}:{ProductId:X4} failed; the model stays unhydrated.", vendorId,
                productId);
            return null;
        }
    }

    /// <summary>
    ///     Builds a card record from a catalog entry: classification and artwork from the entry, the rest from the id.
    /// </summary>
    public static DeviceRecord BuildOfflineCardRecord(DeviceCatalogEntry entry, int vendorId, int productId, string name) =>
        new()
        {
            Name = name,
            DeviceTypeLabel = entry.DeviceType ?? string.Empty,
            ImagePath = string.IsNullOrEmpty(entry.ImagePath) ? null : entry.ImagePath,
            ImageScale = entry.ImageScale > 0 ? entry.ImageScale : 1.0,
            BatteryLevel = null,
            ConnectionIcon = null,
            CardType = string.IsNullOrEmpty(entry.CardType) ? "single" : entry.CardType,
            VendorId = vendorId,
            ProductId = productId,
            DeviceKey = string.Empty,
            MergeTransports = entry.MergeTransports,
            SettingsVendorId = vendorId,
            SettingsProductId = productId,
            SettingsDeviceKey = string.Empty
        };

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose is idempotent. After it runs, ResolveAsync returns null without touching the
            // network.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _channel?.Dispose();
            _channel = null;
            _client = null;
        }
    }
}
