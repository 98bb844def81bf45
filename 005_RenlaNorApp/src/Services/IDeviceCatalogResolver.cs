using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.Services;

/// <summary>
/// Resolves catalog metadata for a connected device by its vendor and product id.
/// </summary>
public interface IDeviceCatalogResolver
{
    /// <summary>
    /// A null result means no catalog entry for this vendor/product pair.
    /// </summary>
    Task<DeviceCatalogEntry?> ResolveAsync(int vendorId, int productId, CancellationToken ct = default);
}
