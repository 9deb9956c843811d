namespace BelneVan.Adem.Agents.SelfServe.Contracts;

using BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     What the analytics process offers the Windows Agent on the agent's pipe.
/// </summary>
public interface IAnalyticsForWindowsAgent
{
    void Configure(SelfServeConfiguration configuration);

    void Analyse(AnalyticSample sample);

    void RetrieveNotifications(NotificationRequest request);

    void ShutDown(ShutDownRequest shutdown);
}

/// <summary>
///     What the Windows Agent offers the analytics process.
/// </summary>
public interface IWindowsAgent
{
    Task ReplyNotificationRequest(NotificationResponse response);
}

/// <summary>
///     What the analytics process offers its clients on the pipe "Analytic-Process".
/// </summary>
public interface IAnalyticProvider
{
    void RequestLatestMeasurement();

    AnalyticMeasurementSnapshot[] LoadMeasurements(DateTime from, DateTime to);

    AnalyticNotification[] LoadNotifications(DateTime from, DateTime to);

    void AcknowledgeNotification(string uuid);
}

/// <summary>
///     What a client of the analytics process offers it.
/// </summary>
public interface IAnalyticProviderClient
{
    void RaiseNotification(AnalyticNotification notification);

    void ForwardMeasurement(AnalyticMeasurementSnapshot measurement);

    void Exit();
}
