using System.IO.Pipes;
using System.Net.Http;
using Grpc.Net.Client;

namespace RenlaNor.GrpcDependencies;

/// <summary>
///     The named pipe shared by the device host and the app, and the app's channel over it.
///     On Windows the host listens on the named pipe; elsewhere it listens on the Unix socket
///     that <see cref="NamedPipeClientStream"/> connects to for the same name.
/// </summary>
public static class DeviceHostPipe
{
    public const string PipeName = "RenlaNor.DeviceHost";

    /// <summary>
    ///     Path of the Unix socket that .NET's <see cref="NamedPipeClientStream"/> opens for <see cref="PipeName"/>
    ///     off Windows.
    /// </summary>
    public static string UnixSocketPath => Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName);

    public static GrpcChannel CreateChannel(bool requireServiceHost)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, cancellationToken) =>
            {
                // No CurrentUserOnly: the host runs under a service account.
                var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
                    return pipe;
                }
                catch
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
        };

        return GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions { HttpHandler = handler });
    }
}
