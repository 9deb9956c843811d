namespace BelneVan.Adem.Agents.SelfServe;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

/// <summary>
///     Watches the registry for the events that change what self-serve may do: self-serve enabled or
///     disabled, and the start and end of an extended loss of connectivity to the DEM portal.
/// </summary>
public sealed class SignificantEventMonitor(ILogger<SignificantEventMonitor> logger, SignificantEventMonitor.MonitorOptions options)
{
    public static readonly TimeSpan DefaultPortalConnectivitySuppressionPeriod = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private bool? selfServeEnabled;
    private bool? extendedConnectivityLoss;

    public sealed class MonitorOptions
    {
        public RegistryHive RegistryHive { get; set; } = RegistryHive.LocalMachine;
    }

    /// <summary>
    ///     Whether self-serve is enabled; missing from the registry, it is not.
    /// </summary>
    public bool GetSelfServeEnabled(RegistryStore? store = null) =>
        (store ?? new RegistryStore(options.RegistryHive)).Dem.SelfServeEnabled ?? false;

    /// <summary>
    ///     True once the DEM portal has not been reached for longer than the suppression period, or when the
    ///     last poll time cannot be read.
    /// </summary>
    public static bool GetExtendedConnectivityLoss(RegistryStore registry)
    {
        var lastPollTime = registry.Dem.LastPollTime;
        if (lastPollTime == null)
        {
            return true;
        }

        var period = registry.Dem.PortalConnectivitySuppressionPeriod ?? DefaultPortalConnectivitySuppressionPeriod;
        return DateTime.UtcNow > lastPollTime + period;
    }

    public async Task Run(CancellationToken stoppingToken)
    {
        while (true)
        {
            ProcessEvents();
            await Task.Delay(PollInterval, stoppingToken);
        }
    }

    /// <summary>
    ///     Logs each change of the two states since the last look.
    /// </summary>
    public void ProcessEvents()
    {
        var store = new RegistryStore(options.RegistryHive);
        var enabled = GetSelfServeEnabled(store);
        if (enabled != selfServeEnabled)
        {
            logger.LogInformation("Self-serve is {state}.", enabled ? "enabled" : "disabled");
            selfServeEnabled = enabled;
        }

        var loss = GetExtendedConnectivityLoss(store);
        if (loss != extendedConnectivityLoss)
        {
            logger.LogInformation("Extended loss of DEM portal connectivity has {state}.", loss ? "started" : "ended");
            extendedConnectivityLoss = loss;
        }
    }
}
