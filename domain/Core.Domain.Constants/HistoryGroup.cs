namespace valdaRia.Core.Domain.Constants;

// Timeline events whose metadata carries the document type (and the referenced document).
public static class HistoryGroup
{
    public static readonly IReadOnlyList<EventHistoryType> Items =
    [
        EventHistoryType.Created,
        EventHistoryType.UpdateRequest,
        EventHistoryType.CreatedReversation,
        EventHistoryType.CreatedAdjustment
    ];

    public static bool Contains(EventHistoryType type) => Items.Contains(type);
}
