namespace BelneVan.Adem.Agents.Core;

using Microsoft.Data.Sqlite;
using BelneVan.Adem.Agents.Data;
using BelneVan.Adem.Agents.SelfServe.Analytics.DataStore;

/// <summary>
///     The SQLite store of measurements, notifications and the last time each notification type was raised.
///     Rows older than the retention period are removed as new ones are added.
/// </summary>
public sealed class DataStore : IDisposable
{
    private readonly SqliteConnection connection;

    public DataStore(Options options)
    {
        connection = new SqliteConnection(options.ConnectionString);
        Measurements = new MeasurementTable(connection, options.RetentionPeriod);
        Notifications = new NotificationTable(connection, options.RetentionPeriod);
        LastNotificationTimes = new LastNotificationTimeTable(connection);
    }

    public MeasurementTable Measurements { get; }

    public NotificationTable Notifications { get; }

    public LastNotificationTimeTable LastNotificationTimes { get; }

    public Task Open(CancellationToken token) => connection.OpenAsync(token);

    public void Dispose() => connection.Dispose();
}
