/*
 * Sets the engine up and hooks it to the Windows Agent's events. On each configuration it builds a
 * fresh set of analysers and swaps it in under dataLock; until the first one arrives, the array is
 * empty.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Analysers;

namespace DEMAnalyticsProcess;

internal sealed partial class AnalyticEngine
{
    public AnalyticEngine(ILogger<AnalyticEngine> logger,
                          ILoggerFactory loggerFactory,
                          RuntimeSettings settings,
                          IWindowsAgentProxy agent,
                          IAnalyticServer analyticServer,
                          SignificantEventMonitor significantEventMonitor)
    {
        Logger = logger;
        LoggerFactory = loggerFactory;
        Settings = settings;
        Agent = agent;
        AnalyticServer = analyticServer;
        SignificantEventMonitor = significantEventMonitor;
        // The lock and the empty analyser array exist before the handlers are subscribed below, so
        // a handler that runs straight after subscribing finds them set.
        dataLock = new object();
        analysers = Array.Empty<Analyser>();

        Agent.ConfigurationReceived += OnConfigurationReceived;
        Agent.AnalyticSampleReceived += OnAnalyticSampleReceived;
        Agent.NotificationRequestReceived += OnNotificationRequestReceived;
        Agent.ShutDownRequestReceived += OnShutDownRequestReceived;
    }

    /// <summary>
    ///     Builds the analysers of the configuration; the samples that follow are measured by them.
    /// </summary>
    private void ProcessConfiguration(SelfServeConfiguration configuration)
    {
        // The analysers are built outside the lock, which is held only for the reference swap.
        var created = CreateAnalysers(Settings, configuration);
        lock (dataLock)
        {
            analysers = created;
        }

        Logger.LogInformation("{name} processes configuration - {count} analysers are ready.", Name, created.Length);
    }
}
