namespace BelneVan.Adem.Agents.IO.NamedPipeTools;

using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

/// <summary>
///     JSON-RPC over named pipes: each side may serve a local object and call the other's.
/// </summary>
public static partial class Basic
{
    /// <summary>
    ///     Connects to the server of <paramref name="pipeName" />, waiting until there is one, and serves it
    ///     the object of <paramref name="localFactory" />.
    /// </summary>
    public static async Task<Outbound<TRemote>> StartClient<TLocal, TRemote>(ILogger logger, string component, string pipeName,
                                                                            Func<TLocal>? localFactory, CancellationToken token)
        where TLocal : class where TRemote : class
    {
        var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await stream.ConnectAsync(token);
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        logger.LogInformation("{component} is connected to pipe '{pipeName}'.", component, pipeName);
        return Attach<TLocal, TRemote>(stream, localFactory);
    }

    public static Task<Outbound<TRemote>> StartClient<TRemote>(ILogger logger, string component, string pipeName, CancellationToken token)
        where TRemote : class =>
        StartClient<object, TRemote>(logger, component, pipeName, null, token);

    /// <summary>
    ///     Waits for one client on <paramref name="pipeName" /> and serves it the object of
    ///     <paramref name="localFactory" />; more clients may connect meanwhile.
    /// </summary>
    public static async Task<Outbound<TRemote>> AcceptClient<TLocal, TRemote>(ILogger logger, string component, string pipeName,
                                                                             Func<TLocal> localFactory, CancellationToken token)
        where TLocal : class where TRemote : class
    {
        var stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                               PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            // Mono's wait does not end on the token once it has begun; disposing the stream ends it unless
            // another server stream of the pipe is open. A client accepted after the token was cancelled
            // is let go, so a stopped server takes no further client.
            using (token.Register(stream.Dispose))
            {
                await stream.WaitForConnectionAsync(token);
            }
            token.ThrowIfCancellationRequested();
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        logger.LogInformation("{component} accepts a client on pipe '{pipeName}'.", component, pipeName);
        return Attach<TLocal, TRemote>(stream, localFactory);
    }

    /// <summary>
    ///     Serves one client the object of <paramref name="parserFactory" /> until it disconnects.
    /// </summary>
    public static async Task RunServer<TLocal>(ILogger logger, string component, string pipeName, Func<TLocal> parserFactory,
                                               CancellationToken stoppingToken) where TLocal : class
    {
        using var outbound = await AcceptClient<TLocal, object>(logger, component, pipeName, parserFactory, stoppingToken);
        await outbound.Run(stoppingToken);
    }

    private static Outbound<TRemote> Attach<TLocal, TRemote>(Stream stream, Func<TLocal>? localFactory)
        where TLocal : class where TRemote : class
    {
        var rpc = new JsonRpc(stream);
        if (localFactory != null)
        {
            rpc.AddLocalRpcTarget(localFactory());
        }
        rpc.StartListening();
        return new Outbound<TRemote>(rpc);
    }
}
