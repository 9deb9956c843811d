/*
 * Links this process to the Windows Agent over a named pipe. Run keeps a client connection alive
 * in a loop and stores the live connection in a shared field. ReplyNotificationRequest reads that
 * field to send replies outward. Calls that arrive from the agent (configuration, analytic
 * samples, notification requests, shutdown) are raised as events. Each subscriber is invoked
 * separately, so a failing handler is logged and the rest still run. RuntimeSettings holds the
 * process's startup values and derives the data store options from them.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Analytics.DataStore;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;
using static BelneVan.Adem.Agents.IO.NamedPipeTools.Basic;
using NamedPipeTools = BelneVan.Adem.Agents.IO.NamedPipeTools;
using RetryCounter = BelneVan.Adem.Agents.Core.RetryCounter;

namespace DEMAnalyticsProcess;

/// <summary>
/// Startup values for the process. DataStoreOptions builds a new data store options object on every
/// read, from the connection string and the retention period.
/// </summary>
public sealed record RuntimeSettings(
    Microsoft.Win32.RegistryHive RegistryHive,
    string DatabaseConnectionString,
    TimeSpan AnalyticsRetentionPeriod,
    string SelfServeConfigurationCachePath)
{
    public Options DataStoreOptions => new(DatabaseConnectionString, AnalyticsRetentionPeriod);
}

/// <summary>
/// Acts as the local endpoint handed to the pipe client (the factory returns this), and sends
/// outward calls through the connection's Callback.
/// </summary>
public sealed class WindowsAgentProxy : IWindowsAgentProxy, IAnalyticsForWindowsAgent
{
    /// <summary>
    /// Interval given to the constant retry counter, and the delay quoted in the reconnect log
    /// message.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Heartbeat = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Upper bound on how long a reply waits for the agent. When it expires, WaitAsync stops
    /// waiting and the reply is logged as cancelled, but this token does not cancel the remote call
    /// itself.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Used as the prefix in log messages and as the client name passed to the pipe client.
    /// </summary>
    private const string Name = "Windows-Agent-Proxy";
    
    private ILogger<WindowsAgentProxy> Logger { get; }
    
    private readonly Options options;
    /// <summary>
    /// Lock taken when ReplyNotificationRequest reads outbound.
    /// </summary>
    private readonly object outboundLock = new ();
    /// <summary>
    /// The live connection while Run is connected, null otherwise. When it is null, replies
    /// complete without sending anything.
    /// </summary>
    private Outbound<IWindowsAgent>? outbound;

    public WindowsAgentProxy(ILogger<WindowsAgentProxy> logger, Options options)
    {
        Logger = logger;
        this.options = options;
    }
    
    /// <summary>
    /// Loops until stoppingToken is cancelled: wait on the retry counter, connect, run the
    /// connection until it ends, then start again. Cancellation leaves as
    /// OperationCanceledException to the caller. Any other error clears the connection, is logged
    /// and increments the retry counter before the next attempt.
    /// </summary>
    public async Task Run(CancellationToken stoppingToken)
    {
        // Created once, outside the loop, so failures recorded by Increment carry over to
        // CheckDelay in later iterations.
        var retryCounter = RetryCounter.Constant(RetryDelay);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await retryCounter.CheckDelay(stoppingToken);
                
                Logger.LogInformation("{name} is starting...", Name);

                // This will block until the Windows Agent connects or if we are cancelled:
                using var connection = await NamedPipeTools.Basic.StartClient<IAnalyticsForWindowsAgent, IWindowsAgent>(
                    Logger,
                    Name,
                    options.PipeName,
                    () => this,
                    stoppingToken);
                
                // when we ge here, we have successfully connected!
                this.outbound = connection;
                
                // Now we execute forever - or until the channel fails:
                await connection.Run(stoppingToken);
                
                // if we ever let the OutboundConnection finish, it must be because we are cancelling or the channel has failed.
                // Either way we do not need it any more and will dispose it; replies skip it from now on.
                outbound = null;
            }
            catch (Exception e)
            {
                // Cleared first so replies stop using the failed connection, which the using
                // declaration disposes on leaving the try block.
                outbound = null;
                
                switch (e)
                {
                    // Cancellation ends Run entirely instead of retrying.
                    case OperationCanceledException:
                        throw;
                    default:
                        Logger.LogError(e, "{name} caught error - reconnects in {retryDelay}.", Name, RetryDelay);
                        retryCounter.Increment();
                        break;
                }
            } 
        }
    }

    /// <summary>
    /// Pipe client settings. PipeName is the pipe the client connects to.
    /// </summary>
    public sealed class Options
    {
        public string PipeName { get; set; }

        public Options(string pipeName)
        {
            PipeName = pipeName;
        }
    }

    public event EventHandler<ConfigurationReceivedEventArgs>? ConfigurationReceived;
    public event EventHandler<AnalyticSampleReceivedEventArgs>? AnalyticSampleReceived;
    public event EventHandler<NotificationRequestReceivedEventArgs>? NotificationRequestReceived;
    public event EventHandler<ShutDownRequestReceivedEventArgs>? ShutDownRequestReceived;
    /// <summary>
    /// Every exception is caught and logged here, so the returned task never faults; the caller
    /// regains control at the first await.
    /// </summary>
    public async Task ReplyNotificationRequest(NotificationResponse response)
    {
        // reponse to the notification request must be quick:
        using var cancellation = new CancellationTokenSource(CallTimeout);
        try
        {
            Outbound<IWindowsAgent>? connection;
            // Copies the shared field under the lock, so the rest of the method keeps one
            // reference even if Run replaces or clears outbound in the meantime.
            lock (outboundLock)
            {
                connection = outbound;
            }
            
            // The length is logged as 0 when the notification is null.
            Logger.LogInformation(
                "{name} replies notification (response_id = {responseId}, request_id = {requestId}, length = {responseLength}, has_more = {hasMore})...",
                Name,
                response.Id,
                response.RequestId,
                response.Notification?.Length ?? 0,
                response.HasMore);
            
            // With no connection, the null-conditional chain yields null and Task.CompletedTask is
            // awaited instead. WaitAsync throws when the CallTimeout token fires. For example, a
            // reply still pending after 3 minutes ends up in the cancelled branch below.
            await (connection?.Callback
                .ReplyNotificationRequest(response)
                .WaitAsync(cancellation.Token) ?? Task.CompletedTask);
            
            Logger.LogInformation(
                "{name} replies notification (response_id = {responseId}, request_id = {requestId}): success!",
                Name,
                response.Id,
                response.RequestId);
        }
        catch (Exception e)
        {
            switch (e)
            {
                // Reached when CallTimeout expires. It is logged as an error and not rethrown.
                case OperationCanceledException:
                    Logger.LogError(
                        e,
                        "{name} replies notification (response_id = {responseId}, request_id = {requestId}) - cancelled.",
                        Name,
                        response.Id,
                        response.RequestId);
                    break;
                default:
                    Logger.LogError(
                        e,
                        "{name} replies notification (response_id = {responseId}, request_id = {requestId}) - caught error.",
                        Name,
                        response.Id,
                        response.RequestId);
                    break;
            }
        }
    }
    
    
    /// <summary>
    /// Logs the raw configuration. Only when there are subscribers does it sanitise the
    /// configuration and raise ConfigurationReceived with the sanitised value. The sanitised value
    /// is logged as well when it compares unequal to the input.
    /// </summary>
    public void Configure(SelfServeConfiguration configuration)
    {
        Logger.LogInformation(
            "{name} receives configuration: {configuration}.",
            Name,
            configuration);
        
        if (this.ConfigurationReceived is null)
            return;
        
        var sanitisedConfiguration = configuration.Sanitised();
        if (sanitisedConfiguration != configuration)
        {
            Logger.LogInformation(
                "{name} sanitises configuration: {sanitisedConfiguration}.",
                Name,
                sanitisedConfiguration);
        }

        var eventArgs = new ConfigurationReceivedEventArgs(sanitisedConfiguration);
        // Each handler is called on its own, so an exception from one is logged and the remaining
        // handlers still run. Invoking the multicast delegate directly would stop at the first
        // throw.
        foreach (var handler in ConfigurationReceived.GetInvocationList().Cast<EventHandler<ConfigurationReceivedEventArgs>>())

        {
            try
            {
                handler(this, eventArgs);
            }
            catch (Exception e)
            {
                Logger.LogError(
                    e,
                    "{name} caught error while raising event '{eventName}' from inbound method '{methodName}' from Windows Agent.",
                    Name,
                    nameof(ConfigurationReceived),
                    nameof(this.Configure));
            }
        }
    }

    /// <summary>
    /// Raises AnalyticSampleReceived for the sample and isolates handler failures the same way
    /// Configure does. The sample itself is not logged.
    /// </summary>
    public void Analyse(AnalyticSample sample)
    {
        if (this.AnalyticSampleReceived is null)
            return;

        var eventArgs = new AnalyticSampleReceivedEventArgs(sample);
        foreach (var handler in AnalyticSampleReceived.GetInvocationList().Cast<EventHandler<AnalyticSampleReceivedEventArgs>>())

        {
            try
            {
                handler(this, eventArgs);
            }
            catch (Exception e)
            {
                Logger.LogError(
                    e,
                    "{name} caught error while raising event '{eventName}' from inbound method '{methodName}' from Windows Agent.",
                    Name,
                    nameof(AnalyticSampleReceived),
                    nameof(this.Analyse));
            }
        }
    }

    /// <summary>
    /// Raises NotificationRequestReceived. The method returns void, so any answer has to leave
    /// through a separate call such as ReplyNotificationRequest.
    /// </summary>
    public void RetrieveNotifications(NotificationRequest request)
    {
        if (NotificationRequestReceived is null)
            return;
        
        var eventArgs = new NotificationRequestReceivedEventArgs(request);
        foreach (var handler in NotificationRequestReceived.GetInvocationList().Cast<EventHandler<NotificationRequestReceivedEventArgs>>())
        {
            try
            {
                handler(this, eventArgs);
            }
            catch (Exception e)
            {
                Logger.LogError(
                    e,
                    "{name} caught error while raising event '{eventName}' from inbound method '{methodName}' from Windows Agent.",
                    Name,
                    nameof(NotificationRequestReceived),
                    nameof(this.RetrieveNotifications));
            }
        }
    }

    /// <summary>
    /// Raises ShutDownRequestReceived. Only the handlers act on the request; this method does not
    /// stop Run.
    /// </summary>
    public void ShutDown(ShutDownRequest shutdown)
    {
        if (this.ShutDownRequestReceived is null)
            return;

        var eventArgs = new ShutDownRequestReceivedEventArgs(shutdown);
        foreach (var handler in ShutDownRequestReceived.GetInvocationList().Cast<EventHandler<ShutDownRequestReceivedEventArgs>>())

        {
            try
            {
                handler(this, eventArgs);
            }
            catch (Exception e)
            {
                Logger.LogError(
                    e,
                    "{name} caught error while raising event '{eventName}' from inbound method '{methodName}' from Windows Agent.",
                    Name,
                    nameof(ShutDownRequestReceived),
                    nameof(this.ShutDown));
            }
        }
    }
}
