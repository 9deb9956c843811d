namespace BelneVan.Adem.Agents.SelfServe;

using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     The last time each notification type was raised, loaded from the data store, to keep each type to one
///     notification per interval.
/// </summary>
public sealed class NotificationTimeSet(Func<DataStore> dataStoreFactory)
{
    private readonly Dictionary<AnalyticNotificationType, DateTime> lastTimes = new();

    public sealed record SuppressionReport(AnalyticNotificationType Type, DateTime LastNotificationTime, DateTime RaiseAfter);

    public async Task Load(CancellationToken token)
    {
        using var dataStore = dataStoreFactory();
        await dataStore.Open(token);
        await dataStore.LastNotificationTimes.EnsureTableExists(token);
        foreach (var pair in await dataStore.LastNotificationTimes.ReadAll(token))
        {
            lastTimes[pair.Key] = pair.Value;
        }
    }

    public DateTime? GetLastNotificationTime(AnalyticNotificationType type) =>
        lastTimes.TryGetValue(type, out var time) ? time : null;

    /// <summary>
    ///     A notification of <paramref name="type" /> at <paramref name="timestamp" /> may be raised when the
    ///     interval has passed since the last raise of any of <paramref name="sharingTypes" /> (the types that
    ///     share its rate limit); otherwise <paramref name="onSuppressed" /> is told when it may be raised again.
    /// </summary>
    public bool CanRaiseNotification(TimeSpan interval, AnalyticNotificationType type, DateTime timestamp,
                                     Action<SuppressionReport> onSuppressed, params AnalyticNotificationType[] sharingTypes)
    {
        var last = sharingTypes.Append(type).Select(GetLastNotificationTime).Max();
        if (last == null || timestamp >= last.Value + interval)
        {
            return true;
        }

        onSuppressed(new SuppressionReport(type, last.Value, last.Value + interval));
        return false;
    }

    public void UpdateLastNotificationTime(AnalyticNotification notification) =>
        lastTimes[notification.Type] = notification.Timestamp;
}
