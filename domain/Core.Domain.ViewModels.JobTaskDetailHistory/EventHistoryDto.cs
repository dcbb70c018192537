/*
 * A timeline event: its type id and the metadata shown with it.
 */
namespace valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;

public class EventHistoryDto
{
    public EventHistoryType Id { get; set; }
    public MetadataHistoryDto Metadata { get; set; }
}
