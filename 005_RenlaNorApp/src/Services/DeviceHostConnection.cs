namespace RenlaNor.App.Services;

/// <summary>
///     The single authority for reaching the device host over its named pipe.
/// </summary>
internal static class DeviceHostConnection
{
    /// <summary>
    ///     True when the app must work only through the installed device service.
    /// </summary>
    private const bool RequireServiceHost = true;

    /// <summary>
    /// RequireServiceHost is a const, so every channel is created with the service-host requirement
    /// on.
    /// </summary>
    public static global::Grpc.Net.Client.GrpcChannel CreateChannel() => GrpcDependencies.DeviceHostPipe.CreateChannel(RequireServiceHost);
}
