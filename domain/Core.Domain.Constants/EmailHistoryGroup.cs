namespace valdaRia.Core.Domain.Constants;

// Timeline events whose metadata carries an email address.
public static class EmailHistoryGroup
{
    public static readonly IReadOnlyList<EventHistoryType> Items =
    [
        EventHistoryType.SentEmail,
        EventHistoryType.FailedSentEmail,
        EventHistoryType.DeliveredEmail
    ];

    public static bool Contains(EventHistoryType type) => Items.Contains(type);
}
