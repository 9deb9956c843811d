/*
 * Makes a running instance reachable by later launches under the same user account. Run keeps a
 * named-pipe server alive and exposes this object as the IArgumentParser. SendArguments connects
 * from another process as a client and calls ParseArguments remotely. Incoming arguments are
 * handed to App.Instance.Parse on the dispatcher queue. Both sides derive the pipe name from the
 * current user's SID, so they only meet within one Windows account.
 */
using System.Security.Principal;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.IO;

using Microsoft.UI.Dispatching;
using System.Threading;

namespace GlobalProtectAutonomousDEMSelfServe.Services;

public sealed class ArgumentServer : IArgumentParser
{
    private const string Name = "Argument-Server";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan IpcTimeout = TimeSpan.FromSeconds(3);

    private ILogger Logger { get; }

    private DispatcherQueue Queue { get; }

    public ArgumentServer(ILogger<ArgumentServer> logger, DispatcherQueue queue)
    {
        Logger = logger;
        Queue = queue;
    }

    public void ParseArguments(string[] arguments)
    {
        Logger.LogInformation("{name} receives {count} argument(s).", Name, arguments.Length);

        // Parse is queued rather than called directly so that it runs on the dispatcher's thread,
        // whichever thread the pipe call arrives on.
        Queue.TryEnqueue(() => App.Instance.Parse(arguments));
    }

    public async Task Run(CancellationToken stoppingToken)
    {
        var counter = RetryCounter.Constant(RetryDelay);

        while (true)
        {
            stoppingToken.ThrowIfCancellationRequested();

            await counter.CheckDelay(stoppingToken);

            try
            {
                var pipeName = ConstructPipeName();

                await NamedPipeTools.RunServer<IArgumentParser>(logger: Logger,
                                               component: Name,
                                               pipeName: pipeName,
                                               parserFactory: () => this,
                                               stoppingToken: stoppingToken);

                // A server run that returns without error resets the counter, and the loop then
                // starts a fresh server.
                counter.Reset();
            }
            catch (Exception ex)
            {
                counter.Increment();

                // Cancellation is rethrown so that stopping the token ends the loop; any other
                // error is logged and the server is started again.
                if (ex is OperationCanceledException)
                {
                    throw;
                }

                Logger.LogError(ex, "{name} caught error waiting for argument client - restarts in {retryDelay}.", Name, RetryDelay);
            }
        }
    }

    public static async Task SendArguments(string[] args)
    {
        // A single 3-second token bounds the connect and the remote call together, not each of
        // them separately.
        using var cancellationSource = new CancellationTokenSource(IpcTimeout);

        var pipeName = ConstructPipeName();

        using var outbound = await NamedPipeTools.StartClient<IArgumentParser>(
            logger: NullLogger.Instance,
            component: Name,
            pipeName: pipeName,
            token: cancellationSource.Token
        );

        // send the arguments to the running instance
        await outbound.Invoke(parser => parser.ParseArguments(args), cancellationSource.Token);
    }

    /// <summary>
    /// The name is "Argument-Server-" followed by the user's SID string, so each Windows account
    /// gets its own pipe.
    /// </summary>
    private static string ConstructPipeName()
    {
        using var windowsIdentity = WindowsIdentity.GetCurrent() ?? throw new Exception("Failed to retrieve the Windows identity of the current user.");
        var sid = windowsIdentity.User ?? throw new Exception($"Failed to retrieve SID from user {windowsIdentity}.");

        return $"{Name}-{sid}";
    }
}
