/*
 * Turns analytic notifications into Windows toast notifications, and sends acknowledgements of
 * clicked toasts back through the base client's outbound channel. OnNotificationReceived reads an
 * expiration period from the registry hive the execution environment names, falling back to three
 * hours. It tags each toast with the notification's Uuid and also passes the Uuid as a toast
 * argument, so a later click can name it. Program calls AcknowledgeNotification when a toast is
 * activated, and OnExit asks the tray context to close on its UI thread.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.IO;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;

using Windows.UI.Notifications;

using Microsoft.Toolkit.Uwp.Notifications;

using Guard = Dawn.Guard;

namespace GlobalProtectAutonomousDEM;

internal sealed class AnalyticsProcessClient : AnalyticClient
{
    private const string ComponentName = "Analytics-Process-Client";

    /// <summary>
    /// Bounds each acknowledgement call; when the time runs out, the cancellation reaches callers
    /// as a TimeoutException.
    /// </summary>
    private static readonly TimeSpan TimeoutOutboundInvocation = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan DefaultNotificationExpirationPeriod = TimeSpan.FromHours(3.0);

    private ExecutionEnvironment Env { get; }

    public AnalyticsProcessClient(ILogger<AnalyticsProcessClient> logger, ExecutionEnvironment env) : base(logger, ComponentName)
    {
        Env = env;
    }
    protected override void OnNotificationReceived(AnalyticNotification notification)
    {
        var registry = new RegistryStore(Env.RegistryHive);
        // A registry value, when present, overrides the three-hour default.
        var expirationPeriod = registry.Dem.NotificationExpirationPeriod ?? DefaultNotificationExpirationPeriod;
        var expirationTime = DateTime.Now.Add(expirationPeriod);

        Logger.LogInformation("{name} raises a toast-notification[{uuid}] that will expire in {expirationPeriod} at {expirationTime}.",
            Name, notification.Uuid, expirationPeriod, expirationTime);

        new ToastContentBuilder()
            .AddText(notification.Message)
            .AddArgument(nameof(notification.Uuid), notification.Uuid)
            .Show(toast =>
            {
                toast.Tag = notification.Uuid;
                toast.ExpirationTime = expirationTime;
            });
    }

    protected override void OnExit()
    {
        // Instance is set only at the end of the tray context's constructor, so an exit that
        // arrives before then is dropped.
        SystemTrayApplicationContext.Instance?.PostExit();
    }

    public async Task AcknowledgeNotification(string uuid)
    {
        // With no outbound channel the acknowledgement is skipped silently rather than failing.
        if (Outbound is null)
        {
            return;
        }

        using var tokenSource = new CancellationTokenSource(TimeoutOutboundInvocation);
        try
        {
            await Outbound(analytics => analytics.AcknowledgeNotification(uuid), tokenSource.Token);
            Logger.LogInformation("{name} acknowledges click on the analytic-notification[{uuid}].", Name, uuid);
        }
        catch (TaskCanceledException cancel)
        {
            // Cancellation by the three-second token is reported as a timeout, with the original
            // exception kept as the inner exception.
            throw new TimeoutException($"Timeout waiting for the completion of notification acknowledgement.", cancel);
        }
    }
}
