namespace BelneVan.Adem.Agents.SelfServe.Analytics;

using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.IO.NamedPipeTools;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     A client of the analytics process on the pipe "Analytic-Process": it receives measurements,
///     notifications and the request to exit, and calls the process through Outbound while connected.
/// </summary>
public abstract class AnalyticClient(ILogger logger, string name) : IAnalyticProviderClient
{
    public const string PipeName = "Analytic-Process";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private bool started;

    protected ILogger Logger { get; } = logger;

    protected string Name { get; } = name;

    /// <summary>
    ///     Calls the analytics process; null while not connected.
    /// </summary>
    protected Func<Expression<Action<IAnalyticProvider>>, CancellationToken, Task>? Outbound { get; private set; }

    private Basic.Outbound<IAnalyticProvider>? connection;

    /// <summary>
    ///     Calls the analytics process for a result; fails while not connected.
    /// </summary>
    public Task<TResult> Request<TResult>(Expression<Func<IAnalyticProvider, TResult>> call, CancellationToken token) =>
        (connection ?? throw new InvalidOperationException($"{Name} is not connected to the analytics process.")).Invoke(call, token);

    /// <summary>
    ///     Asks for the latest measurement each time the client connects, so that it does not wait for the next
    ///     sample.
    /// </summary>
    public void Start() => started = true;

    /// <summary>
    ///     Connects to the analytics process and reconnects after each failure, until cancelled.
    /// </summary>
    public async Task Run(CancellationToken stoppingToken)
    {
        var retryCounter = RetryCounter.Constant(RetryDelay);
        while (true)
        {
            stoppingToken.ThrowIfCancellationRequested();
            await retryCounter.CheckDelay(stoppingToken);
            try
            {
                using var outbound = await Basic.StartClient<IAnalyticProviderClient, IAnalyticProvider>(Logger, Name, PipeName, () => this, stoppingToken);
                connection = outbound;
                Outbound = outbound.Invoke;
                if (started)
                {
                    await outbound.Invoke(provider => provider.RequestLatestMeasurement(), stoppingToken);
                }

                await outbound.Run(stoppingToken);
                Logger.LogInformation("{name} is disconnected - reconnects.", Name);
                retryCounter.Reset();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Logger.LogError(e, "{name} caught error - reconnects in {retryDelay}.", Name, RetryDelay);
                retryCounter.Increment();
            }
            finally
            {
                Outbound = null;
                connection = null;
            }
        }
    }

    public void RaiseNotification(AnalyticNotification notification) => OnNotificationReceived(notification);

    public void ForwardMeasurement(AnalyticMeasurementSnapshot measurement) => OnMeasurementSnapshotReceived(measurement);

    public void Exit() => OnExit();

    protected virtual void OnNotificationReceived(AnalyticNotification notification) =>
        Logger.LogDebug("{name} receives notification: {notification}", Name, notification);

    protected virtual void OnMeasurementSnapshotReceived(AnalyticMeasurementSnapshot snapshot) =>
        Logger.LogDebug("{name} receives measurement: {measurement}", Name, snapshot);

    protected virtual void OnExit() => Logger.LogInformation("{name} is asked to exit.", Name);
}
