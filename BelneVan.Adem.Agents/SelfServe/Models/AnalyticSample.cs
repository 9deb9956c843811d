namespace BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     What the Windows Agent observed at one time: CPU and memory usage in percent, the WiFi network and its
///     signal quality in percent, and the state of the WiFi and internet connections.
/// </summary>
public sealed record AnalyticSample(
    DateTime Timestamp,
    int CpuUsage,
    int MemoryUsage,
    ConnectionStateType WifiConnectionState,
    string? Ssid,
    int WifiSignalQuality,
    ConnectionStateType InternetConnectionState);
