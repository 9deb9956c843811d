namespace BelneVan.Adem.Agents.SelfServe.Models;

/// <summary>
///     The Windows Agent asks for the notifications raised from Start (included) to End (excluded).
/// </summary>
public sealed record NotificationRequest(string RequestId, DateTime Start, DateTime End);

/// <summary>
///     The reply to a notification request; the parameterless constructor is the serialisers'.
/// </summary>
public sealed record NotificationResponse
{
    public NotificationResponse()
    {
    }

    public NotificationResponse(string requestId, AnalyticNotification[] notification)
    {
        RequestId = requestId;
        Notification = notification;
    }

    public string Id { get; init; } = Guid.NewGuid().ToString();

    public string RequestId { get; init; } = string.Empty;

    public AnalyticNotification[] Notification { get; init; } = [];

    public bool HasMore { get; init; }
}

/// <summary>
///     The Windows Agent asks the self-serve programs to exit.
/// </summary>
public sealed record ShutDownRequest(string Reason);
