/*
 * Two analysers each write their own usage measurement of a sample into the shared snapshot, then
 * decide whether to raise a device notification. Each RaiseNotification reads the other's level,
 * so both Measure calls should run on a snapshot before either RaiseNotification. Otherwise the
 * missing part keeps the Normal level that AnalyticMeasurementSnapshot.Create sets. When CPU and
 * memory are both high, only the CPU analyser raises, with one combined notification.
 */
namespace BelneVan.Adem.Agents.SelfServe.Analysers;

using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     CPU usage: high at or above the threshold. When memory is high as well, one CPU-and-memory notification
///     stands for both.
/// </summary>
public sealed class CpuUsageAnalyser(ILogger logger, AnalyserConfiguration configuration) : Analyser(configuration)
{
    /// <summary>
    /// A null configuration falls back to the shared CPU default: enabled, a 30-minute interval and
    /// a 90% threshold.
    /// </summary>
    public static Analyser Create(ILoggerFactory loggerFactory, AnalyserConfiguration? configuration) =>
        new CpuUsageAnalyser(loggerFactory.CreateLogger<CpuUsageAnalyser>(), configuration ?? SelfServeConfiguration.DefaultCpuUsage);

    /// <summary>
    /// The with-expression copies the snapshot and replaces only the CPU part, so the other
    /// analysers' parts pass through unchanged.
    /// </summary>
    public override AnalyticMeasurementSnapshot Measure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement) =>
        measurement with { CpuUsageMeasurement = MeasureUsage(sample.CpuUsage, Configuration.Threshold) };

    public override AnalyticNotification? RaiseNotification(AnalyticMeasurementSnapshot measurement, NotificationTimeSet timeSet)
    {
        if (measurement.CpuUsageMeasurement.Level != UsageLevelType.High)
        {
            return null;
        }

        logger.LogDebug("CPU usage {usage}% is at or above {threshold}%.", measurement.CpuUsageMeasurement.Usage, Configuration.Threshold);
        // Example: with both thresholds at 90, CPU 95% and memory 92% give one CpuMemoryUsage
        // notification naming both figures. CPU 95% with memory 60% gives a plain CpuUsage one.
        return measurement.MemoryUsageMeasurement.Level == UsageLevelType.High
            ? AnalyticNotification.Create(AnalyticNotificationType.CpuMemoryUsage, AnalyticNotificationCategoryType.Device,
                $"Your device is working hard at {measurement.CpuUsageMeasurement.Usage}% CPU and {measurement.MemoryUsageMeasurement.Usage}% memory.", measurement)
            : AnalyticNotification.Create(AnalyticNotificationType.CpuUsage, AnalyticNotificationCategoryType.Device,
                $"Your device is working hard at {measurement.CpuUsageMeasurement.Usage}% CPU.", measurement);
    }
}

/// <summary>
///     Memory usage: high at or above the threshold; notified alone only while CPU usage is not high.
/// </summary>
public sealed class MemoryUsageAnalyser(ILogger logger, AnalyserConfiguration configuration) : Analyser(configuration)
{
    public static Analyser Create(ILoggerFactory loggerFactory, AnalyserConfiguration? configuration) =>
        new MemoryUsageAnalyser(loggerFactory.CreateLogger<MemoryUsageAnalyser>(), configuration ?? SelfServeConfiguration.DefaultMemoryUsage);

    public override AnalyticMeasurementSnapshot Measure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement) =>
        measurement with { MemoryUsageMeasurement = MeasureUsage(sample.MemoryUsage, Configuration.Threshold) };

    public override AnalyticNotification? RaiseNotification(AnalyticMeasurementSnapshot measurement, NotificationTimeSet timeSet)
    {
        // Memory alone stays silent while CPU is high, because the CPU analyser's combined
        // notification already covers it. CPU 50% with memory 95% still notifies here.
        if (measurement.MemoryUsageMeasurement.Level != UsageLevelType.High || measurement.CpuUsageMeasurement.Level == UsageLevelType.High)
        {
            return null;
        }

        logger.LogDebug("Memory usage {usage}% is at or above {threshold}%.", measurement.MemoryUsageMeasurement.Usage, Configuration.Threshold);
        return AnalyticNotification.Create(AnalyticNotificationType.MemoryUsage, AnalyticNotificationCategoryType.Device,
            $"Your device has used {measurement.MemoryUsageMeasurement.Usage}% of its memory.", measurement);
    }
}
