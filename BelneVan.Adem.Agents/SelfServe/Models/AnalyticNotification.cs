/*
 * Describes a notification an analyser raised, carrying the snapshot it came from; new ones start
 * Active.
 */
namespace BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     A notification an analyser raised about a measurement.
/// </summary>
public sealed record AnalyticNotification(
    string Uuid,
    AnalyticNotificationType Type,
    AnalyticNotificationCategoryType Category,
    DateTime Timestamp,
    string Message,
    AnalyticMeasurementSnapshot Measurement,
    AnalyticNotificationDisposition Disposition = AnalyticNotificationDisposition.Active)
{
    /// <summary>
    /// Each call gets a fresh GUID string as Uuid and takes its Timestamp from the measurement, not
    /// from the clock.
    /// </summary>
    public static AnalyticNotification Create(AnalyticNotificationType type, AnalyticNotificationCategoryType category,
                                              string message, AnalyticMeasurementSnapshot measurement) =>
        new(Guid.NewGuid().ToString(), type, category, measurement.Timestamp, message, measurement);
}
