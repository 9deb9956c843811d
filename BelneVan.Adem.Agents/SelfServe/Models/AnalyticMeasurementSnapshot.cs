namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record UsageMeasurement(int Usage, int Threshold, UsageLevelType Level);

/// <summary>
///     SsidChangeWindow: how far back a better network used before is looked for.
/// </summary>
public sealed record WifiQualityMeasurement(string? Ssid, int Quality, int Threshold, QualityLevelType Level, TimeSpan SsidChangeWindow = default);

/// <summary>
///     The measurements the analysers took of one sample; each analyser fills in its own part.
/// </summary>
public sealed record AnalyticMeasurementSnapshot(
    DateTime Timestamp,
    UsageMeasurement CpuUsageMeasurement,
    UsageMeasurement MemoryUsageMeasurement,
    WifiQualityMeasurement WifiQualityMeasurement,
    ConnectionStateType WifiConnectionState,
    ConnectionStateType InternetConnectionState)
{
    public static AnalyticMeasurementSnapshot Create(DateTime timestamp) =>
        new(timestamp,
            new UsageMeasurement(0, 0, UsageLevelType.Normal),
            new UsageMeasurement(0, 0, UsageLevelType.Normal),
            new WifiQualityMeasurement(null, 0, 0, QualityLevelType.Poor),
            ConnectionStateType.NotDetected,
            ConnectionStateType.NotDetected);
}
