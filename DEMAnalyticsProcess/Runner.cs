/*
 * Declares two contracts: a server that publishes analytics and raises notifications, and a
 * Windows Agent proxy that adds inbound events and a connection loop.
 */
using Dawn;
using System.Text.Json;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace DEMAnalyticsProcess;

/// <summary>
/// Run is the long-running loop, while each other member takes its own token for a single call.
/// </summary>
public interface IAnalyticServer
{
    Task Run(CancellationToken stoppingToken);
    
    Task RaiseNotification(AnalyticNotification notification, CancellationToken token);
    
    Task Publish(AnalyticMeasurementSnapshot measurement, CancellationToken token);
    
    Task ShutDown(CancellationToken token);
}

/// <summary>
/// Extends IWindowsAgent with the events WindowsAgentProxy raises for inbound messages, plus its
/// Run loop.
/// </summary>
public interface IWindowsAgentProxy : IWindowsAgent
{
    event EventHandler<ConfigurationReceivedEventArgs>? ConfigurationReceived;
    event EventHandler<AnalyticSampleReceivedEventArgs>? AnalyticSampleReceived;
    event EventHandler<NotificationRequestReceivedEventArgs>? NotificationRequestReceived;
    event EventHandler<ShutDownRequestReceivedEventArgs>? ShutDownRequestReceived;
    
    Task Run(CancellationToken stoppingToken);
}
