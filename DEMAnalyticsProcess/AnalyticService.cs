/*
 * Hosts the analytics process as a background service. It resolves the Windows agent proxy, the
 * analytic server and the analytic engine, restores the engine, and then runs the proxy and server
 * loops side by side until one of them ends. Cancellation ends the process with exit code 0 and
 * any other error with exit code 1.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe.Contracts;

namespace DEMAnalyticsProcess
{
    public sealed class AnalyticService : BackgroundService
    {
        #region FIELDS

        private readonly IServiceProvider serviceProvider;

        private ILogger<AnalyticService> Logger { get; }

        #endregion


        #region CONSTRUCTORS

        public AnalyticService(ILogger<AnalyticService> logger,
                               IServiceProvider serviceProvider)
        {
            Logger = logger;
            this.serviceProvider = serviceProvider;
        }

        #endregion

        #region METHODS

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                Logger.LogInformation("Service started.", DateTime.UtcNow);

                // GetService returns null for an unregistered service; the null becomes an
                // InvalidOperationException, which is caught below and exits with code 1.
                var windowsAgentProxy = serviceProvider.GetService<IWindowsAgentProxy>()
                    ?? throw new InvalidOperationException("Unable to resolve service 'IWindowsAgentProxy'.");
                var analyticServer = serviceProvider.GetService<IAnalyticServer>()
                    ?? throw new InvalidOperationException("Unable to resolve service 'IAnalyticServer'.");
                var analyticEngine = serviceProvider.GetService<AnalyticEngine>()
                    ?? throw new InvalidOperationException("Unable to resolve service 'AnalyticEngine'.");

                // Restore finishes before either loop starts, so the loops only ever see a
                // restored engine.
                await analyticEngine.Restore(stoppingToken);

                var windowsAgentTask = windowsAgentProxy.Run(stoppingToken);
                var analyticServerTask = analyticServer.Run(stoppingToken);

                // A fault in either loop ends the wait at once, without waiting for the other one.
                await await Task.WhenAny(windowsAgentTask, analyticServerTask);

                Logger.LogInformation("Process stopped gracefully.", DateTime.UtcNow);
            }
            catch (Exception error)
            {
                if (error is OperationCanceledException)
                {
                    Logger.LogInformation("Process stopped gracefully.");

                    // Environment.Exit ends the whole process here rather than returning to the
                    // host, so a cancelled run reports exit code 0.
                    Environment.Exit(0);
                }
                else
                {
                    Logger.LogError(error, "Process stopped forcibly by error '{message}'.", error.Message);

                    // Any non-cancellation fault, a failed service lookup included, ends the
                    // process with exit code 1.
                    Environment.Exit(1);
                }
            }
        }

        #endregion
    }
}
