namespace valdaRia.Core.Domain.Models.Enums;

// Who caused a timeline event (JobTaskDetailHistory.CreatedByUserType).
public enum UserHistoryType
{
    User = 1,
    System = 2,
    External = 3,
    FlowAccount = 4
}
