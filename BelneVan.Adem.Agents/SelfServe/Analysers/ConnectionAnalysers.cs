/*
 * Three analysers for WiFi quality, WiFi connection and internet connection. Each Measure returns
 * a copy of the snapshot with its own field filled in. RaiseNotification checks the measured state
 * and, when a notification is due, reads up to three hours of earlier stored measurements through
 * StoreBackedAnalyser.ReadRecent to add context. ReadRecent opens a fresh DataStore on each call
 * and blocks on it for at most five seconds, turning any failure into an empty history so the
 * notification still goes out. The Create methods fall back to defaults from
 * SelfServeConfiguration when no configuration is given.
 */
namespace BelneVan.Adem.Agents.SelfServe.Analysers;

using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     Reads recent measurements from the data store for the analysers that compare with the past.
/// </summary>
public abstract class StoreBackedAnalyser(ILogger logger, AnalyserConfiguration configuration, Func<DataStore> dataStoreFactory)
    : Analyser(configuration)
{
    /// <summary>
    /// The three hours are also passed into the WiFi quality measurement of a connected network.
    /// </summary>
    protected static readonly TimeSpan LookBack = TimeSpan.FromHours(3);

    protected ILogger Logger { get; } = logger;

    /// <summary>
    ///     The stored measurements of the last hours before <paramref name="time" />, newest first; none when the
    ///     store cannot be read.
    /// </summary>
    protected AnalyticMeasurementSnapshot[] ReadRecent(DateTime time)
    {
        try
        {
            // The five seconds cover opening, creating the table and reading together; running out
            // throws, and the catch below returns an empty history.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // A new store is created for each call and disposed at its end, which closes its
            // connection.
            using var dataStore = dataStoreFactory();
            dataStore.Open(cts.Token).GetAwaiter().GetResult();
            // Creating the table first means a new, empty database yields no history instead of an
            // error.
            dataStore.Measurements.EnsureTableExists(cts.Token).GetAwaiter().GetResult();
            // The range ends one tick before the time, so a stored measurement with exactly that
            // timestamp is left out; at 12:00 it reads 09:00 to 11:59:59.9999999. Read gives
            // oldest first, and Reverse makes FirstOrDefault in the callers find the newest match.
            return dataStore.Measurements.Read(DateTimeRange.Create(time - LookBack, time.AddTicks(-1)), cts.Token)
                            .ToArrayAsync(cts.Token).AsTask().GetAwaiter().GetResult().Reverse().ToArray();
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, "Failed to read recent measurements - compares with none.");
            return [];
        }
    }
}

/// <summary>
///     WiFi quality of the connected network: Excellent from 80%, Good from 60%, Fair from the threshold, Poor
///     below it. A poor network is notified, naming a better one used recently.
/// </summary>
public sealed class WifiQualityAnalyser(ILogger logger, AnalyserConfiguration configuration, Func<DataStore> dataStoreFactory)
    : StoreBackedAnalyser(logger, configuration, dataStoreFactory)
{
    public static Analyser Create(ILoggerFactory loggerFactory, AnalyserConfiguration? configuration, Func<DataStore> dataStoreFactory) =>
        new WifiQualityAnalyser(loggerFactory.CreateLogger<WifiQualityAnalyser>(), configuration ?? SelfServeConfiguration.DefaultWifiQuality, dataStoreFactory);

    public override AnalyticMeasurementSnapshot Measure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement)
    {
        if (sample.WifiConnectionState != ConnectionStateType.Connected)
        {
            // Without a connection the quality is 0 with no SSID and the level is Poor; unlike the
            // connected case, no look-back is recorded.
            return measurement with { WifiQualityMeasurement = new WifiQualityMeasurement(null, 0, Configuration.Threshold, QualityLevelType.Poor) };
        }

        var quality = sample.WifiSignalQuality;
        // The cut-offs are checked from the top: with threshold 40, quality 85 is Excellent, 65
        // Good, 55 Fair and 30 Poor. A threshold above 60 cannot lower a quality of 60 or more.
        var level = quality >= 80 ? QualityLevelType.Excellent
            : quality >= 60 ? QualityLevelType.Good
            : quality >= Configuration.Threshold ? QualityLevelType.Fair
            : QualityLevelType.Poor;
        return measurement with { WifiQualityMeasurement = new WifiQualityMeasurement(sample.Ssid, quality, Configuration.Threshold, level, LookBack) };
    }

    public override AnalyticNotification? RaiseNotification(AnalyticMeasurementSnapshot measurement, NotificationTimeSet timeSet)
    {
        var wifi = measurement.WifiQualityMeasurement;
        // The snapshot's WifiConnectionState is set by WifiConnectionAnalyser.Measure, not here,
        // so this check depends on that analyser filling in the same snapshot. A disconnected WiFi
        // raises nothing here.
        if (measurement.WifiConnectionState != ConnectionStateType.Connected || wifi.Level != QualityLevelType.Poor)
        {
            return null;
        }

        // The newest earlier measurement of another, non-blank network whose quality met that
        // measurement's own threshold, so Fair or better. With current network A at 30%, history
        // of B at 70% then A at 50%, newest first, gives A 50% first; it is skipped because it is
        // the same network, and B is named.
        var better = ReadRecent(measurement.Timestamp)
            .FirstOrDefault(m => m.WifiQualityMeasurement.Quality >= m.WifiQualityMeasurement.Threshold &&
                                 !string.IsNullOrWhiteSpace(m.WifiQualityMeasurement.Ssid) && m.WifiQualityMeasurement.Ssid != wifi.Ssid);
        var message = $"The quality of your WiFi network {wifi.Ssid} is poor ({wifi.Quality}%).";
        if (better != null)
        {
            message += $" The network {better.WifiQualityMeasurement.Ssid} you used before was better.";
        }

        return AnalyticNotification.Create(AnalyticNotificationType.WifiQuality, AnalyticNotificationCategoryType.WifiQuality, message, measurement);
    }
}

/// <summary>
///     WiFi connection state; a disconnected WiFi is notified, naming the network last connected.
/// </summary>
public sealed class WifiConnectionAnalyser(ILogger logger, AnalyserConfiguration configuration, Func<DataStore> dataStoreFactory)
    : StoreBackedAnalyser(logger, configuration, dataStoreFactory)
{
    /// <summary>
    /// Without a configuration the shared connection default is used, the same one the internet
    /// connection analyser falls back to.
    /// </summary>
    public static Analyser Create(ILoggerFactory loggerFactory, AnalyserConfiguration? configuration, Func<DataStore> dataStoreFactory) =>
        new WifiConnectionAnalyser(loggerFactory.CreateLogger<WifiConnectionAnalyser>(), configuration ?? SelfServeConfiguration.DefaultConnection, dataStoreFactory);

    public override AnalyticMeasurementSnapshot Measure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement) =>
        measurement with { WifiConnectionState = sample.WifiConnectionState };

    public override AnalyticNotification? RaiseNotification(AnalyticMeasurementSnapshot measurement, NotificationTimeSet timeSet)
    {
        // Only Disconnected raises a notification; every other state returns null.
        if (measurement.WifiConnectionState != ConnectionStateType.Disconnected)
        {
            return null;
        }

        // The SSID comes from the newest Connected measurement in the last three hours. When there
        // is none, or its SSID is null or empty, the message names no network.
        var last = ReadRecent(measurement.Timestamp).FirstOrDefault(m => m.WifiConnectionState == ConnectionStateType.Connected);
        var message = last?.WifiQualityMeasurement.Ssid is { Length: > 0 } ssid
            ? $"Your WiFi is disconnected from {ssid}."
            : "Your WiFi is disconnected.";
        return AnalyticNotification.Create(AnalyticNotificationType.WifiConnection, AnalyticNotificationCategoryType.Wifi, message, measurement);
    }
}

/// <summary>
///     Internet connection state; a lost internet connection is notified unless the DEM portal was reached
///     since the sample was taken, which shows the internet is there.
/// </summary>
public sealed class InternetConnectionAnalyser(ILogger logger, AnalyserConfiguration configuration, Func<DataStore> dataStoreFactory,
                                               Func<RegistryStore> registryStoreFactory)
    : StoreBackedAnalyser(logger, configuration, dataStoreFactory)
{
    public static Analyser Create(ILoggerFactory loggerFactory, AnalyserConfiguration? configuration, Func<DataStore> dataStoreFactory,
                                  Func<RegistryStore> registryStoreFactory) =>
        new InternetConnectionAnalyser(loggerFactory.CreateLogger<InternetConnectionAnalyser>(), configuration ?? SelfServeConfiguration.DefaultConnection,
            dataStoreFactory, registryStoreFactory);

    public override AnalyticMeasurementSnapshot Measure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement) =>
        measurement with { InternetConnectionState = sample.InternetConnectionState };

    public override AnalyticNotification? RaiseNotification(AnalyticMeasurementSnapshot measurement, NotificationTimeSet timeSet)
    {
        if (measurement.InternetConnectionState != ConnectionStateType.Disconnected)
        {
            return null;
        }

        // A fresh registry store is read on each check. A DEM poll later than the sample's
        // timestamp means the internet was reached, so no notification is raised.
        if (registryStoreFactory().Dem.LastPollTime > measurement.Timestamp)
        {
            Logger.LogInformation("The DEM portal was reached after the sample - the internet connection is there.");
            return null;
        }

        // Walking back from the newest measurement, the run of disconnected ones ends at the first
        // connected one, and its last element is the earliest moment of the outage. With 11:55 and
        // 11:50 disconnected and 11:45 connected, the result is 11:50. With no earlier
        // disconnected sample, the current timestamp is used. Outages longer than the three-hour
        // window report the oldest sample inside it.
        var since = ReadRecent(measurement.Timestamp).TakeWhile(m => m.InternetConnectionState == ConnectionStateType.Disconnected)
                                                     .LastOrDefault()?.Timestamp ?? measurement.Timestamp;
        return AnalyticNotification.Create(AnalyticNotificationType.InternetConnection, AnalyticNotificationCategoryType.InternetConnection,
            $"Your device has had no internet connection since {since.ToLocalTime():t}.", measurement);
    }
}
