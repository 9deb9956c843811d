/*
 * Receives analytic measurement snapshots and notifications through overrides of the
 * AnalyticClient base and re-raises them as .NET events on the thread behind the injected
 * DispatcherQueue. Each override takes a snapshot of the current subscriber list and wraps the
 * item in one of the EventArgs classes defined below. It then queues a single work item that calls
 * every handler in turn, logging and swallowing any handler exception so that later handlers still
 * run.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;

using Microsoft.UI.Dispatching;

namespace GlobalProtectAutonomousDEMSelfServe.Services;

public class AnalyticsProcessClient : AnalyticClient
{
	private const string ComponentName = "Analytics-Process-Client";

	private DispatcherQueue DispatcherQueue { get; }

	public event EventHandler<MeasurementSnapshotReceivedArgs>? MeasurementSnapshotReceived;
	public event EventHandler<NotificationReceivedArgs>? NotificationReceived;

	public AnalyticsProcessClient(DispatcherQueue dispatcherQueue, ILogger<AnalyticsProcessClient> logger)
		: base(logger, ComponentName)
	{
		DispatcherQueue = dispatcherQueue;
	}

	protected override void OnMeasurementSnapshotReceived(AnalyticMeasurementSnapshot snapshot)
	{
		if (MeasurementSnapshotReceived is null)
		{
			return;
		}

		var args = new MeasurementSnapshotReceivedArgs(snapshot);
		// Capturing the invocation list now fixes who receives this item: handlers added after
		// this point miss it, and handlers removed before the queued work runs are still called.
		var handlers = MeasurementSnapshotReceived.GetInvocationList();

		DispatcherQueue.TryEnqueue(() =>
		{
			foreach (EventHandler<MeasurementSnapshotReceivedArgs> handler in handlers)
			{
				// A try/catch around each handler keeps one failing subscriber from stopping the
				// rest or escaping into the dispatcher loop.
				try
				{
					handler(this, args);
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, "{name} caught error while raising event '{eventName}' - ignored.", Name, nameof(MeasurementSnapshotReceived));
				}
			}
		});
	}

    protected override void OnNotificationReceived(AnalyticNotification notification)
	{
		if (NotificationReceived is null)
		{
			return;
		}

		var args = new NotificationReceivedArgs(notification);
		var handlers = NotificationReceived.GetInvocationList();

		DispatcherQueue.TryEnqueue(() =>
		{
			foreach (EventHandler<NotificationReceivedArgs> handler in handlers)
			{
				try
				{
					handler(this, args);
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, "{name} caught error while raising event '{eventName}' - ignored.", Name, nameof(NotificationReceived));
				}
			}
		});
	}
}

public sealed class MeasurementSnapshotReceivedArgs : EventArgs
{
	public AnalyticMeasurementSnapshot Measurement { get; }

	public MeasurementSnapshotReceivedArgs(AnalyticMeasurementSnapshot measurement) =>
		Measurement = measurement;
}

public sealed class NotificationReceivedArgs : EventArgs
{
	public AnalyticNotification Notification { get; }

	public NotificationReceivedArgs(AnalyticNotification notification) =>
		Notification = notification;
}
