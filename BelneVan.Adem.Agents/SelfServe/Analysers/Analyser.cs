namespace BelneVan.Adem.Agents.SelfServe.Analysers;

using BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     Measures one aspect of a sample into the snapshot, and may raise a notification about it.
/// </summary>
public abstract class Analyser(AnalyserConfiguration configuration)
{
    protected AnalyserConfiguration Configuration { get; } = configuration;

    public bool IsNotificationEnabled => Configuration.NotificationEnabled;

    public TimeSpan NotificationInterval => Configuration.NotificationInterval;

    /// <summary>
    ///     The snapshot given, with this analyser's measurement of the sample filled in.
    /// </summary>
    public abstract AnalyticMeasurementSnapshot Measure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement);

    /// <summary>
    ///     The notification the measurement calls for, if any.
    /// </summary>
    public abstract AnalyticNotification? RaiseNotification(AnalyticMeasurementSnapshot measurement, NotificationTimeSet timeSet);

    protected static UsageMeasurement MeasureUsage(int usage, int threshold) =>
        new(usage, threshold, usage >= threshold ? UsageLevelType.High : UsageLevelType.Normal);
}
