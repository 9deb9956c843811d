namespace BelneVan.Adem.Agents.SelfServe.Models;

public enum UsageLevelType
{
    Normal,
    High
}

public enum QualityLevelType
{
    Poor,
    Fair,
    Good,
    Excellent
}

public enum ConnectionStateType
{
    NotDetected,
    Off,
    Disconnected,
    Connected
}

public enum AnalyticNotificationType
{
    CpuUsage,
    MemoryUsage,
    CpuMemoryUsage,
    WifiQuality,
    WifiConnection,
    InternetConnection
}

/// <summary>
///     Device covers CPU and memory; Wifi the WiFi connection.
/// </summary>
public enum AnalyticNotificationCategoryType
{
    Device,
    Wifi,
    WifiQuality,
    InternetConnection
}

/// <summary>
///     A notification is Active until the user acknowledges it (Cancel).
/// </summary>
public enum AnalyticNotificationDisposition
{
    Active,
    Cancel
}
