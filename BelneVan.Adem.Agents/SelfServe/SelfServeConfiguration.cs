namespace BelneVan.Adem.Agents.SelfServe;

/// <summary>
///     The settings of one analyser: whether it raises notifications, at most one per interval, and its
///     threshold in percent (usage at or above it is high; WiFi quality below it is poor).
/// </summary>
public sealed record AnalyserConfiguration(bool NotificationEnabled, TimeSpan NotificationInterval, int Threshold)
{
    public static readonly TimeSpan MinimumNotificationInterval = TimeSpan.FromMinutes(1);

    public AnalyserConfiguration Sanitised() => this with
    {
        NotificationInterval = NotificationInterval < MinimumNotificationInterval ? MinimumNotificationInterval : NotificationInterval,
        Threshold = Math.Min(100, Math.Max(0, Threshold))
    };
}

/// <summary>
///     The configuration the Windows Agent sends: one entry per analyser.
/// </summary>
public sealed record SelfServeConfiguration(
    AnalyserConfiguration? CpuUsage,
    AnalyserConfiguration? MemoryUsage,
    AnalyserConfiguration? WifiQualityAnalyserConfiguration,
    AnalyserConfiguration? WifiConnectionAnalyserConfiguration,
    AnalyserConfiguration? InternetConnectionAnalyserConfiguration)
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(30);
    public static readonly AnalyserConfiguration DefaultCpuUsage = new(true, DefaultInterval, 90);
    public static readonly AnalyserConfiguration DefaultMemoryUsage = new(true, DefaultInterval, 90);
    public static readonly AnalyserConfiguration DefaultWifiQuality = new(true, DefaultInterval, 40);
    public static readonly AnalyserConfiguration DefaultConnection = new(true, DefaultInterval, 0);

    /// <summary>
    ///     A missing entry takes its default; intervals are at least a minute and thresholds within 0–100.
    /// </summary>
    public SelfServeConfiguration Sanitised() => new(
        (CpuUsage ?? DefaultCpuUsage).Sanitised(),
        (MemoryUsage ?? DefaultMemoryUsage).Sanitised(),
        (WifiQualityAnalyserConfiguration ?? DefaultWifiQuality).Sanitised(),
        (WifiConnectionAnalyserConfiguration ?? DefaultConnection).Sanitised(),
        (InternetConnectionAnalyserConfiguration ?? DefaultConnection).Sanitised());
}
