namespace valdaRia.Domain.Core.Enums;

// JobTaskRequests.StatusId; a new LINE request starts at 1008.
public enum JobRequestStatus
{
    New = 1008,
    Complete = 9999
}
