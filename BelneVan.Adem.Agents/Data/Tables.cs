/*
 * SQLite tables behind DataStore. Measurements and notifications are kept as JSON text in a data
 * column beside a timestamp column holding UTC ticks, and notifications are also keyed by uuid. A
 * small table keeps the last raise time of each notification type. Every table class runs
 * parameterised commands through the SqliteCommands extensions on the one connection DataStore
 * owns, which must be open. EnsureTableExists has to run on a new database before reads or writes,
 * since SQLite fails on a missing table. Adding a measurement or notification then deletes every
 * row of that table older than the retention period, counted back from now.
 */
namespace BelneVan.Adem.Agents.Data;

using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     Commands of the tables, their values as parameters.
/// </summary>
internal static class SqliteCommands
{
    /// <summary>
    /// The caller owns and disposes the command. Parameter names carry the $ prefix exactly as
    /// written in the SQL text, and each value is bound through AddWithValue.
    /// </summary>
    public static SqliteCommand Command(this SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        return command;
    }

    /// <summary>
    /// The command is disposed once it has run; the count of affected rows is dropped.
    /// </summary>
    public static async Task Execute(this SqliteConnection connection, string sql, CancellationToken token, params (string Name, object Value)[] parameters)
    {
        using var command = connection.Command(sql, parameters);
        await command.ExecuteNonQueryAsync(token);
    }
}

/// <summary>
///     A table of JSON documents keyed by their UTC timestamp (ticks).
/// </summary>
public abstract class DocumentTable<T>(SqliteConnection connection, string table, TimeSpan retentionPeriod)
{
    /// <summary>
    /// The same connection DataStore created and later disposes; the tables never open or close it.
    /// </summary>
    protected SqliteConnection Connection { get; } = connection;

    public abstract Task EnsureTableExists(CancellationToken token);

    /// <summary>
    /// The table name goes into the SQL text because SQL parameters cannot name a table; it comes
    /// only from the subclasses' constants. With a retention of 7 days at 10:00 UTC, rows stamped
    /// before 10:00 UTC seven days earlier are deleted.
    /// </summary>
    protected Task RemoveExpired(CancellationToken token) =>
        Connection.Execute($"DELETE FROM {table} WHERE timestamp < $oldest", token, ("$oldest", (DateTime.UtcNow - retentionPeriod).Ticks));

    /// <summary>
    ///     The documents from range start to range end, both included, oldest first.
    /// </summary>
    public async IAsyncEnumerable<T> Read(DateTimeRange range, [EnumeratorCancellation] CancellationToken token)
    {
        // Both bounds are turned into UTC ticks the way Add stores them, so Local and UTC inputs
        // compare on one scale; a DateTime of Unspecified kind is taken as local by
        // ToUniversalTime.
        using var command = Connection.Command($"SELECT data FROM {table} WHERE timestamp >= $start AND timestamp <= $end ORDER BY timestamp",
            ("$start", range.Start.ToUniversalTime().Ticks), ("$end", range.End.ToUniversalTime().Ticks));
        using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            // The JSON is read with JsonTools options, the same options Add writes with, so enums
            // stored by name parse back.
            yield return JsonTools.Deserialise<T>(reader.GetString(0))!;
        }
    }
}

/// <summary>
/// Snapshots are keyed only by their own Timestamp, with no uniqueness, so two snapshots at the
/// same tick are both kept.
/// </summary>
public sealed class MeasurementTable(SqliteConnection connection, TimeSpan retentionPeriod)
    : DocumentTable<AnalyticMeasurementSnapshot>(connection, "measurements", retentionPeriod)
{
    public override Task EnsureTableExists(CancellationToken token) =>
        Connection.Execute("CREATE TABLE IF NOT EXISTS measurements (timestamp INTEGER NOT NULL, data TEXT NOT NULL)", token);

    public async Task Add(AnalyticMeasurementSnapshot measurement, CancellationToken token)
    {
        // An inserted snapshot already older than the retention period is deleted again by the
        // RemoveExpired that follows.
        await Connection.Execute("INSERT INTO measurements (timestamp, data) VALUES ($timestamp, $data)", token,
            ("$timestamp", measurement.Timestamp.ToUniversalTime().Ticks), ("$data", JsonTools.Serialise(measurement)));
        await RemoveExpired(token);
    }

    /// <summary>
    ///     The latest measurement taken at or before <paramref name="time" />, if any.
    /// </summary>
    public async Task<AnalyticMeasurementSnapshot?> ReadLast(DateTime time, CancellationToken token)
    {
        // Descending order with LIMIT 1 leaves only the newest row at or before the time.
        // ExecuteScalarAsync returns null when no row matches, and the pattern below turns that
        // into a null result.
        using var command = Connection.Command("SELECT data FROM measurements WHERE timestamp <= $time ORDER BY timestamp DESC LIMIT 1",
            ("$time", time.ToUniversalTime().Ticks));
        return await command.ExecuteScalarAsync(token) is string json ? JsonTools.Deserialise<AnalyticMeasurementSnapshot>(json) : null;
    }
}

/// <summary>
/// The uuid is the primary key, so adding a notification again with the same uuid replaces its row
/// rather than duplicating it.
/// </summary>
public sealed class NotificationTable(SqliteConnection connection, TimeSpan retentionPeriod)
    : DocumentTable<AnalyticNotification>(connection, "notifications", retentionPeriod)
{
    public override Task EnsureTableExists(CancellationToken token) =>
        Connection.Execute("CREATE TABLE IF NOT EXISTS notifications (uuid TEXT PRIMARY KEY, timestamp INTEGER NOT NULL, data TEXT NOT NULL)", token);

    public async Task Add(AnalyticNotification notification, CancellationToken token)
    {
        await Connection.Execute("INSERT OR REPLACE INTO notifications (uuid, timestamp, data) VALUES ($uuid, $timestamp, $data)", token,
            ("$uuid", notification.Uuid), ("$timestamp", notification.Timestamp.ToUniversalTime().Ticks), ("$data", JsonTools.Serialise(notification)));
        await RemoveExpired(token);
    }

    /// <summary>
    ///     Sets the disposition of the notification <paramref name="uuid" />; null when there is none.
    /// </summary>
    public async Task<AnalyticNotification?> UpdateDisposition(string uuid, AnalyticNotificationDisposition disposition, CancellationToken token)
    {
        AnalyticNotification? notification;
        // The select is disposed before the update runs; only its JSON is kept.
        using (var select = Connection.Command("SELECT data FROM notifications WHERE uuid = $uuid", ("$uuid", uuid)))
        {
            if (await select.ExecuteScalarAsync(token) is not string json)
            {
                return null;
            }
            // The record is copied with only Disposition changed, so the timestamp column and
            // every other field stay as stored.
            notification = JsonTools.Deserialise<AnalyticNotification>(json)! with { Disposition = disposition };
        }

        await Connection.Execute("UPDATE notifications SET data = $data WHERE uuid = $uuid", token,
            ("$uuid", uuid), ("$data", JsonTools.Serialise(notification)));
        return notification;
    }
}

/// <summary>
///     The last time each notification type was raised.
/// </summary>
public sealed class LastNotificationTimeTable(SqliteConnection connection)
{
    public Task EnsureTableExists(CancellationToken token) =>
        connection.Execute("CREATE TABLE IF NOT EXISTS last_notification_times (type TEXT PRIMARY KEY, timestamp INTEGER NOT NULL)", token);

    /// <summary>
    /// The type is stored by its enum name, which ReadAll parses back; INSERT OR REPLACE keeps one
    /// row per type.
    /// </summary>
    public Task Update(AnalyticNotificationType type, DateTime timestamp, CancellationToken token) =>
        connection.Execute("INSERT OR REPLACE INTO last_notification_times (type, timestamp) VALUES ($type, $timestamp)", token,
            ("$type", type.ToString()), ("$timestamp", timestamp.ToUniversalTime().Ticks));

    public async Task<IReadOnlyDictionary<AnalyticNotificationType, DateTime>> ReadAll(CancellationToken token)
    {
        var times = new Dictionary<AnalyticNotificationType, DateTime>();
        using var command = connection.Command("SELECT type, timestamp FROM last_notification_times");
        using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            // A stored name that is no longer a member of the enum is skipped rather than failing
            // the read.
            if (Enum.TryParse<AnalyticNotificationType>(reader.GetString(0), out var type))
            {
                // The ticks are given DateTimeKind.Utc, matching the ToUniversalTime applied when
                // they were written.
                times[type] = new DateTime(reader.GetInt64(1), DateTimeKind.Utc);
            }
        }
        return times;
    }
}
