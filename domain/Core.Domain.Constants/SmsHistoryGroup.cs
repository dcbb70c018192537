namespace valdaRia.Core.Domain.Constants;

// Timeline events whose metadata carries a telephone number.
public static class SmsHistoryGroup
{
    public static readonly IReadOnlyList<EventHistoryType> Items =
    [
        EventHistoryType.SentSms,
        EventHistoryType.FailedSentSms,
        EventHistoryType.DeliveredSms
    ];

    public static bool Contains(EventHistoryType type) => Items.Contains(type);
}
