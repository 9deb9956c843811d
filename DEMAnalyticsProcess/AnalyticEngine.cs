/*
 * Turns each incoming analytic sample into a measurement snapshot by passing it through every
 * configured analyser in turn. It then stores the snapshot in the data store, publishes it through
 * the analytic server, and raises any notifications the analysers produce once they pass the
 * suppression checks. Event handlers react to configuration, samples, notification requests and
 * shut-down requests. Each received configuration is written to a cache file so that Restore can
 * apply it again on a later start. Every data-store step opens its own DataStore under a 20-second
 * timeout, and server calls have their own 20-second timeout.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.Data;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Analysers;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace DEMAnalyticsProcess;

/// <summary>
///     Represents the engine that handles operations to create analytics.  It creates analytics, updates the
///     data store with them, and publishes them.
/// </summary>
internal sealed partial class AnalyticEngine
{
    /// <summary>
    /// Prefix written into every log message so the engine's entries can be told apart from other
    /// components.
    /// </summary>
    private const string Name = "Analytic-Engine";
    /// <summary>
    /// Limit for each data-store step and for the configuration cache write; the private store
    /// helpers turn the resulting cancellation into a TimeoutException.
    /// </summary>
    private static readonly TimeSpan TimeoutDataStore = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Limit for calls into the analytic server: publishing, raising a notification and shutting
    /// down.
    /// </summary>
    private static readonly TimeSpan TimeoutInvocation = TimeSpan.FromSeconds(20);
    private readonly object dataLock;
    /// <summary>
    /// Measure and ProcessNotifications copy this reference into a local before looping, so a new
    /// array assigned mid-loop does not change the set being walked.
    /// </summary>
    private Analyser[] analysers;
    /// <summary>
    /// Keeps the "self-serve disabled" message to one log entry per disabled stretch; a sample
    /// processed while self-serve is enabled clears it.
    /// </summary>
    private bool selfServeEnableLogged;
    private ILogger Logger { get; }
    private ILoggerFactory LoggerFactory { get; }
    private RuntimeSettings Settings { get; }
    private IWindowsAgentProxy Agent { get; }
    private IAnalyticServer AnalyticServer { get; }
    private SignificantEventMonitor SignificantEventMonitor { get; }

    /// <summary>
    ///     Restores the previous session.
    /// </summary>
    /// <param name="stoppingToken">To cancel the task.</param>
    /// <returns></returns>
    public async Task Restore(CancellationToken stoppingToken)
    {
        // Any failure, including an unreadable or malformed cache file, is logged and swallowed,
        // so the engine simply starts as if no session had been saved.
        try
        {
            var configFullPath = Path.GetFullPath(Settings.SelfServeConfigurationCachePath);

            if (File.Exists(configFullPath))
            {
                using var cache = File.OpenRead(configFullPath);
                // A null result from deserialisation is turned into an exception so the catch
                // below reports it like any other read failure.
                var last = await JsonTools.Deserialise<SelfServeConfiguration>(cache, stoppingToken) ?? throw new
                                                                                                         Exception(
                                                                                                             $"Failed to read self-serve-configuration from path '{configFullPath}'.");

                Logger.LogInformation(
                    "{name} restores configuration from previously saved session at '{configFullPath}'.", Name,
                    configFullPath);

                ProcessConfiguration(last);
            }
            else
            {
                Logger.LogInformation(
                    "{name} restores from NO previously saved session as '{configFullPath}' - waits for the Windows Agent to initiate the first ever session.",
                    Name, configFullPath);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e,
                "{name} failed to restore from the previous session state - ignores and runs as the first session.",
                Name);
        }
    }

    /// <summary>
    /// Being async void, no caller observes its exceptions, so all work after the null check sits
    /// inside the try and failures only reach the log.
    /// </summary>
    private async void OnConfigurationReceived(object? sender,
                                               ConfigurationReceivedEventArgs
                                                   args)
    {
        var configuration = args.Configuration;

        if (configuration == null)
        {
            return;
        }

        try
        {
            var fullPath = Path.GetFullPath(Settings.SelfServeConfigurationCachePath);

            using var cts = new CancellationTokenSource(TimeoutDataStore);
            using var cache = File.OpenWrite(fullPath);

            // The configuration is cached before it is applied; if the write fails or times out,
            // the exception skips ProcessConfiguration and the new configuration is not used.
            await JsonTools.Serialise(cache, configuration, cts.Token);

            ProcessConfiguration(args.Configuration);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "{name} failed to handle configuration: {configuration}.", Name, configuration);
        }
    }

    /// <summary>
    /// Builds the analysers in a fixed order: CPU, memory, WiFi quality, WiFi connection, internet
    /// connection. Measure threads the snapshot through them in this order, and
    /// ProcessNotifications visits them in this order. The last three receive factories rather than
    /// store instances, and the internet analyser gets a registry factory as well.
    /// </summary>
    private Analyser[] CreateAnalysers(RuntimeSettings settings, SelfServeConfiguration configuration)
    {
        return new Analyser[]
        {
            CpuUsageAnalyser.Create(LoggerFactory, configuration.CpuUsage),
            MemoryUsageAnalyser.Create(LoggerFactory, configuration.MemoryUsage),
            WifiQualityAnalyser.Create(LoggerFactory, configuration.WifiQualityAnalyserConfiguration, () => new DataStore(settings.DataStoreOptions)),
            WifiConnectionAnalyser.Create(LoggerFactory, configuration.WifiConnectionAnalyserConfiguration, () => new DataStore(settings.DataStoreOptions)),
            InternetConnectionAnalyser.Create(LoggerFactory, configuration.InternetConnectionAnalyserConfiguration, () => new DataStore(settings.DataStoreOptions), () => new RegistryStore(settings.RegistryHive))
        };
    }

    private async void OnAnalyticSampleReceived(object? sender, AnalyticSampleReceivedEventArgs args)
    {
        var sample = args.Sample;

        if (sample == null)
        {
            return;
        }

        // Note: If wants to live without this long-lived monitor state, the self-serve enabled flag can be retrieved
        // from registry store each time the method "SignificantEventMonitor.ProcessEvents" is invoked.

        if (!SignificantEventMonitor.GetSelfServeEnabled(null))
        {
            // The log entry is written only on the first ignored sample; later samples return
            // silently until an enabled sample resets the flag.
            if (!selfServeEnableLogged)
            {
                Logger.LogInformation(
                    "{name} processes sample while self-serve is disabled - all samples are ignored from now onward until self-serve is re-enabled.",
                    Name);

                selfServeEnableLogged = true;
            }

            return;
        }

        // Cleared here so that a later switch back to disabled logs once again.
        selfServeEnableLogged = false;

        Logger.LogDebug("{name} processes sample: {sample}", Name, sample);

        try
        {
            // Null only when no analysers are configured; in that case nothing is stored,
            // published or notified.
            var measurement = Measure(sample);

            if (measurement != null)
            {
                // Store throws on timeout, which skips publishing and notifications for this
                // sample. Publish logs and swallows its own errors, so notifications still run
                // after a failed publish.
                await Store(Settings, measurement);
                await Publish(measurement);

                // A fresh time set is loaded from the store for each sample, so it reflects
                // last-raised times persisted while handling earlier samples.
                var timeSet = new NotificationTimeSet(() => new DataStore(Settings.DataStoreOptions));

                using var cts = new CancellationTokenSource(TimeoutDataStore);

                await timeSet.Load(cts.Token);

                await ProcessNotifications(measurement, timeSet);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "{name} failed to process sample: {sample}.", Name, sample);
        }
    }

    private async void OnNotificationRequestReceived(object? sender, NotificationRequestReceivedEventArgs args)
    {
        var request = args.Request;

        Logger.LogInformation("{name} processes notification request: {request}", Name, request);

        try
        {
            // The response carries the request's id, which the agent can use to match the reply;
            // if building it fails, no reply is sent and only the error is logged.
            var response = await ProcessNotificationRequest(Settings, args.Request);
            Agent.ReplyNotificationRequest(response);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "{name} failed to process notification request: {request}.", Name, request);
        }
    }

    private async void OnShutDownRequestReceived(object? sender, ShutDownRequestReceivedEventArgs args)
    {
        Logger.LogInformation("{name} processes shut-down request.", Name);

        using var cts = new CancellationTokenSource(TimeoutInvocation);

        try
        {
            // The token stops the wait after the invocation timeout; a timeout or failure is
            // logged and nothing else is done.
            await AnalyticServer.ShutDown(cts.Token);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "{name} failed to process shut-down request.", Name);
        }
    }

    /// <summary>
    /// Applies the checks in order: tunnel status, last poll time, extended connectivity loss,
    /// analyser enabled, notification interval. Only a notification that passes all of them is
    /// stored, recorded as last raised and sent to the server.
    /// </summary>
    private async Task RaiseNotification(Analyser analyser, AnalyticNotification notification,
                                         NotificationTimeSet timeSet)
    {
        /*
         * Note: If there is the current time is expired after the portal disconnects, all WiFi/Internet notifications are suppressed at this point.
         * Note: For example, if 30 minutes is provided as the DemPortalConnectivitySuppressionPeriod value, given the last portal connection was 10:00 AM,
         *       WiFi/Internet quality analysers used by SE Agents should start creating and raising notifications after 10:30 AM.
         */

        var registry = new RegistryStore(Settings.RegistryHive);

        var status = registry.GlobalProtect.TunnelStatus;

        // With the GlobalProtect tunnel either Up or Down, WiFi-quality and internet-connection
        // notifications are dropped; other categories go on to the next checks.
        if (status is IGlobalProtectProperties.TunnelStatusType.Up or IGlobalProtectProperties.TunnelStatusType.Down)
        {
            if (ShouldIgnoreNotificationForInternalNetwork(notification))
            {
                Logger.LogInformation(
                    "{name} suppresses WiFi/Internet notification[{uuid}] when GlobalProtect tunnel-status is '{status}'.",
                    Name, notification.Uuid, status);

                return;
            }
        }

        var lastPollTime = registry.Dem.LastPollTime;

        // An unreadable last poll time suppresses every notification, whatever its category.
        if (lastPollTime == null)
        {
            Logger.LogWarning(
                "{name} suppresses notification[{uuid}] because the last poll time could not be parsed.", Name,
                notification.Uuid);

            return;
        }

        // Falls back to the monitor's default period when the registry has none. The suppression
        // decision comes from GetExtendedConnectivityLoss below; the expiry computed here only
        // appears in the log message.
        var suppressionPeriod = registry.Dem.PortalConnectivitySuppressionPeriod ?? SignificantEventMonitor.DefaultPortalConnectivitySuppressionPeriod;
        var currentTime = DateTime.UtcNow;
        var expiryTime = lastPollTime + suppressionPeriod;

        if (SignificantEventMonitor.GetExtendedConnectivityLoss(registry))
        {
            Logger.LogInformation(
                "{name} suppresses all notification[{uuid}] when the current time exceeds the expiry {expiry} [last-connected-time={lastPollTime}, portal-connectivity-suppression-period={suppressionPeriod}].",
                Name, notification.Uuid, expiryTime, lastPollTime, suppressionPeriod);

            return;
        }

        // This token covers only the final server call; the store helpers create their own
        // timeouts.
        using var cts = new CancellationTokenSource(TimeoutInvocation);

        try
        {
            // Checked after the global suppressions, so a disabled analyser's notification is
            // dropped without a log entry.
            if (!analyser.IsNotificationEnabled)
            {
                return;
            }

            // The time set decides from the analyser's interval and the last time this
            // notification type was raised. When it refuses, the callback logs the last raise time
            // and the earliest time it may be raised again.
            if (!timeSet.CanRaiseNotification(analyser.NotificationInterval,
                                              notification.Type,
                                              notification.Timestamp,
                                              report =>
                                              {
                                                  Logger.LogInformation(
                                                      "{name} supresses notification[{uuid}] of type '{notificationType}' - it was last raised at {lastNotificationTime}" +
                                                      "and it will only raise again after {onlyRaiseAfter}",
                                                      Name,
                                                      notification.Uuid, notification.Type,
                                                      report.LastNotificationTime,
                                                      report.RaiseAfter);
                                              }, notification.Type))
            {
                return;
            }

            // Persisting happens before sending, so a notification is stored and counted as raised
            // even if the server call then fails. Updating the in-memory time set lets later
            // analysers in the same ProcessNotifications pass see this raise.
            await StoreNotification(Settings, notification);
            await UpdateLastNotificationTime(Settings, notification);
            timeSet.UpdateLastNotificationTime(notification);

            Logger.LogInformation(
                "{name} raises notification of type '{notificationType}' with timestamp at {timestamp}: {notification}",
                Name, notification.Type, notification.Timestamp, notification);

            await AnalyticServer.RaiseNotification(notification, cts.Token);
        }
        catch (Exception e)
        {
            // A timeout on the server call is logged without its stack trace. TimeoutExceptions
            // from the store helpers take the other branch. Both branches swallow the error so the
            // remaining analysers still get their turn.
            if (e is TaskCanceledException)
            {
                Logger.LogError(
                    "Timeout occurred after {timeout} while raising notification[{uuid}] - ignored.",
                    TimeoutInvocation, notification.Uuid);
            }
            else
            {
                Logger.LogError(e, "Error caught while raising notification[{uuid}] - ignored.", notification.Uuid);
            }
        }
    }

    private static bool ShouldIgnoreNotificationForInternalNetwork(AnalyticNotification notification)
    {
        // True only for the WiFi-quality and internet-connection categories, the ones subject to
        // tunnel-status suppression.
        return notification.Category == AnalyticNotificationCategoryType.WifiQuality ||
               notification.Category == AnalyticNotificationCategoryType.InternetConnection;
    }

    /// <summary>
    /// Opens a new DataStore per call and ensures the table exists before adding, so the first ever
    /// sample creates the table. Cancellation from the timeout is rethrown as a TimeoutException.
    /// </summary>
    private static async Task Store(RuntimeSettings settings, AnalyticMeasurementSnapshot measurement)
    {
        using var cts = new CancellationTokenSource(TimeoutDataStore);

        using var dataStore = new DataStore(settings.DataStoreOptions);

        try
        {
            await dataStore.Open(cts.Token);
            await dataStore.Measurements.EnsureTableExists(cts.Token);
            await dataStore.Measurements.Add(measurement, cts.Token);
        }
        catch (TaskCanceledException e)
        {
            throw new TimeoutException("Timeout occurred while storing sample.", e);
        }
    }

    /// <summary>
    /// Each analyser takes the current snapshot and returns an updated one. An analyser that throws
    /// leaves the snapshot as it was, and the next analyser continues from it. For example, if the
    /// memory analyser fails, the WiFi quality analyser receives the snapshot returned by the CPU
    /// analyser.
    /// </summary>
    private AnalyticMeasurementSnapshot? Measure(AnalyticSample sample)
    {
        var set = analysers;

        if (set.Length == 0)
        {
            return null;
        }

        // The snapshot is stamped with the current UTC time when measuring starts.
        var measurement = AnalyticMeasurementSnapshot.Create(DateTime.UtcNow);

        foreach (var s in set)
        {
            try
            {
                measurement = s.Measure(sample, measurement);
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Error caught while taking measurement with {analyserName} - ignored.",
                                  s.GetType().Name);
            }
        }

        return measurement;
    }

    /// <summary>
    /// Publishing failures, including timeouts, are logged and swallowed so storing and
    /// notification handling are not affected.
    /// </summary>
    private async Task Publish(AnalyticMeasurementSnapshot measurement)
    {
        using var cts = new CancellationTokenSource(TimeoutInvocation);

        try
        {
            await AnalyticServer.Publish(measurement, cts.Token);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "{name} caught error while publishing measurement - ignored.", Name);
        }
    }

    private async Task ProcessNotifications(AnalyticMeasurementSnapshot measurement,
                                            NotificationTimeSet timeSet)
    {
        var set = analysers;

        if (set.Length == 0)
        {
            return;
        }

        // Errors are contained per analyser, so one failing analyser does not stop notifications
        // from the rest.
        foreach (var s in set)
        {
            try
            {
                // A null return means this analyser has nothing to raise for the measurement.
                var notification = s.RaiseNotification(measurement, timeSet);

                if (notification != null)
                {
                    await RaiseNotification(s, notification, timeSet);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while raising notification - ignored.", Name);
            }
        }
    }

    /// <summary>
    /// Records the notification's own timestamp as the last raise time for its type; this is the
    /// stored value that later loads of the time set read.
    /// </summary>
    private static async Task UpdateLastNotificationTime(RuntimeSettings settings, AnalyticNotification notification)
    {
        using var cts = new CancellationTokenSource(TimeoutDataStore);

        using var dataStore = new DataStore(settings.DataStoreOptions);

        try
        {
            await dataStore.Open(cts.Token);
            await dataStore.LastNotificationTimes.EnsureTableExists(cts.Token);
            await dataStore.LastNotificationTimes.Update(notification.Type, notification.Timestamp, cts.Token);
        }
        catch (TaskCanceledException e)
        {
            throw new TimeoutException(
                $"Timeout occurred while updating the last notification time for notification {notification}.", e);
        }
    }

    /// <summary>
    /// Same open, ensure-table and add sequence as Store, applied to the notifications table, with
    /// the timeout reported by notification id.
    /// </summary>
    private static async Task StoreNotification(RuntimeSettings settings, AnalyticNotification notification)
    {
        using var cts = new CancellationTokenSource(TimeoutDataStore);

        using var dataStore = new DataStore(settings.DataStoreOptions);

        try
        {
            await dataStore.Open(cts.Token);
            await dataStore.Notifications.EnsureTableExists(cts.Token);
            await dataStore.Notifications.Add(notification, cts.Token);
        }
        catch (TaskCanceledException e)
        {
            throw new TimeoutException("Timeout occurred while storing analytic-notification[" + notification.Uuid + "].",
                                       e);
        }
    }

    /// <summary>
    /// Reads the requested range, then filters again to the half-open interval from Start up to End
    /// and sorts by timestamp ascending. For Start 09:00 and End 10:00, a notification at 09:00 is
    /// included and one at 10:00 is not.
    /// </summary>
    private static async Task<NotificationResponse> ProcessNotificationRequest(RuntimeSettings settings,
                                                                               NotificationRequest request)
    {
        using var cts = new CancellationTokenSource(TimeoutDataStore);

        using var dataStore = new DataStore(settings.DataStoreOptions);

        var range = DateTimeRange.Create(request.Start, request.End);

        try
        {
            await dataStore.Open(cts.Token);
            await dataStore.Notifications.EnsureTableExists(cts.Token);
            var notifications = await dataStore.Notifications.Read(range, cts.Token).ToArrayAsync();

            notifications = notifications
                            .Where(n => n.Timestamp >= request.Start && n.Timestamp < request.End)
                            .OrderBy(n => n.Timestamp)
                            .ToArray();

            return new NotificationResponse(request.RequestId, notifications);
        }
        catch (TaskCanceledException e)
        {
            // Cancellation from the data-store timeout is reported as a TimeoutException naming
            // the request id, which the request handler then logs.
            throw new TimeoutException("Timeout occurred while processing notification request[" + request.RequestId +
                                       "].",
                                       e);
        }
    }
}
