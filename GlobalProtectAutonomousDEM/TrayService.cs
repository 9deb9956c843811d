/*
 * A hosted background service that starts the analytics client and runs it until the host's
 * stopping token fires. Cancellation is logged and rethrown; any other error is logged, and the
 * service ends quietly without stopping the host.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe.Analytics;

namespace GlobalProtectAutonomousDEM;

internal sealed class TrayService: BackgroundService
{
    private const string Name = "Tray-Service";
    private ILogger Logger { get; }
    private AnalyticClient Analytics { get; }

    public TrayService(ILogger<TrayService> logger, AnalyticsProcessClient analytic)
    {
        Logger = logger;
        Analytics = analytic;
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            Analytics.Start();
            await Analytics.Run(stoppingToken);
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                Logger.LogInformation("{name} exits gracefully.", Name);
                // Rethrowing lets the task complete as canceled rather than as a normal finish.
                throw;
            }

            Logger.LogError(ex, "{name} exit", Name);
        }
    }
}
