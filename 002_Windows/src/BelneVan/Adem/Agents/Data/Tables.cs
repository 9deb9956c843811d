namespace BelneVan.Adem.Agents.Data;

using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     A table of JSON documents keyed by their UTC timestamp (ticks).
/// </summary>
public abstract class DocumentTable<T>(SqliteConnection connection, string table, TimeSpan retentionPeriod)
{
    protected SqliteConnection Connection { get; } = connection;

    protected SqliteCommand Command(string sql, params (string Name, object Value)[] parameters)
    {
        var command = Connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        return command;
    }

    public abstract Task EnsureTableExists(CancellationToken token);

    protected async Task RemoveExpired(CancellationToken token)
    {
        using var command = Command($"DELETE FROM {table} WHERE timestamp < $oldest",
            ("$oldest", (DateTime.UtcNow - retentionPeriod).Ticks));
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    ///     The documents from range start to range end, both included, oldest first.
    /// </summary>
    public async IAsyncEnumerable<T> Read(DateTimeRange range, [EnumeratorCancellation] CancellationToken token)
    {
        using var command = Command($"SELECT data FROM {table} WHERE timestamp >= $start AND timestamp <= $end ORDER BY timestamp",
            ("$start", range.Start.ToUniversalTime().Ticks), ("$end", range.End.ToUniversalTime().Ticks));
        using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            yield return JsonTools.Deserialise<T>(reader.GetString(0))!;
        }
    }
}

public sealed class MeasurementTable(SqliteConnection connection, TimeSpan retentionPeriod)
    : DocumentTable<AnalyticMeasurementSnapshot>(connection, "measurements", retentionPeriod)
{
    public override async Task EnsureTableExists(CancellationToken token)
    {
        using var command = Command("CREATE TABLE IF NOT EXISTS measurements (timestamp INTEGER NOT NULL, data TEXT NOT NULL)");
        await command.ExecuteNonQueryAsync(token);
    }

    public async Task Add(AnalyticMeasurementSnapshot measurement, CancellationToken token)
    {
        using (var command = Command("INSERT INTO measurements (timestamp, data) VALUES ($timestamp, $data)",
                   ("$timestamp", measurement.Timestamp.ToUniversalTime().Ticks), ("$data", JsonTools.Serialise(measurement))))
        {
            await command.ExecuteNonQueryAsync(token);
        }
        await RemoveExpired(token);
    }

    /// <summary>
    ///     The latest measurement taken at or before <paramref name="time" />, if any.
    /// </summary>
    public async Task<AnalyticMeasurementSnapshot?> ReadLast(DateTime time, CancellationToken token)
    {
        using var command = Command("SELECT data FROM measurements WHERE timestamp <= $time ORDER BY timestamp DESC LIMIT 1",
            ("$time", time.ToUniversalTime().Ticks));
        return await command.ExecuteScalarAsync(token) is string json ? JsonTools.Deserialise<AnalyticMeasurementSnapshot>(json) : null;
    }
}

public sealed class NotificationTable(SqliteConnection connection, TimeSpan retentionPeriod)
    : DocumentTable<AnalyticNotification>(connection, "notifications", retentionPeriod)
{
    public override async Task EnsureTableExists(CancellationToken token)
    {
        using var command = Command("CREATE TABLE IF NOT EXISTS notifications (uuid TEXT PRIMARY KEY, timestamp INTEGER NOT NULL, data TEXT NOT NULL)");
        await command.ExecuteNonQueryAsync(token);
    }

    public async Task Add(AnalyticNotification notification, CancellationToken token)
    {
        using (var command = Command("INSERT OR REPLACE INTO notifications (uuid, timestamp, data) VALUES ($uuid, $timestamp, $data)",
                   ("$uuid", notification.Uuid), ("$timestamp", notification.Timestamp.ToUniversalTime().Ticks),
                   ("$data", JsonTools.Serialise(notification))))
        {
            await command.ExecuteNonQueryAsync(token);
        }
        await RemoveExpired(token);
    }

    /// <summary>
    ///     Sets the disposition of the notification <paramref name="uuid" />; null when there is none.
    /// </summary>
    public async Task<AnalyticNotification?> UpdateDisposition(string uuid, AnalyticNotificationDisposition disposition, CancellationToken token)
    {
        AnalyticNotification? notification;
        using (var select = Command("SELECT data FROM notifications WHERE uuid = $uuid", ("$uuid", uuid)))
        {
            if (await select.ExecuteScalarAsync(token) is not string json)
            {
                return null;
            }
            notification = JsonTools.Deserialise<AnalyticNotification>(json)! with { Disposition = disposition };
        }

        using var update = Command("UPDATE notifications SET data = $data WHERE uuid = $uuid",
            ("$uuid", uuid), ("$data", JsonTools.Serialise(notification)));
        await update.ExecuteNonQueryAsync(token);
        return notification;
    }
}

/// <summary>
///     The last time each notification type was raised.
/// </summary>
public sealed class LastNotificationTimeTable(SqliteConnection connection)
{
    public async Task EnsureTableExists(CancellationToken token)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS last_notification_times (type TEXT PRIMARY KEY, timestamp INTEGER NOT NULL)";
        await command.ExecuteNonQueryAsync(token);
    }

    public async Task Update(AnalyticNotificationType type, DateTime timestamp, CancellationToken token)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO last_notification_times (type, timestamp) VALUES ($type, $timestamp)";
        command.Parameters.AddWithValue("$type", type.ToString());
        command.Parameters.AddWithValue("$timestamp", timestamp.ToUniversalTime().Ticks);
        await command.ExecuteNonQueryAsync(token);
    }

    public async Task<IReadOnlyDictionary<AnalyticNotificationType, DateTime>> ReadAll(CancellationToken token)
    {
        var times = new Dictionary<AnalyticNotificationType, DateTime>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT type, timestamp FROM last_notification_times";
        using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            if (Enum.TryParse<AnalyticNotificationType>(reader.GetString(0), out var type))
            {
                times[type] = new DateTime(reader.GetInt64(1), DateTimeKind.Utc);
            }
        }
        return times;
    }
}
