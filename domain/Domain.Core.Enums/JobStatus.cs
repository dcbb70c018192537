namespace valdaRia.Domain.Core.Enums;

// Job and document status ids: 1001-1006 pending, 9100-9989 failed, 9990 cancelled, 9999 success.
// A status at or above RejectedByRd (9100) is final.
public enum JobStatus
{
    Start = 1001,
    DataValid = 1002,
    RejectedByRd = 9100,
    Canceled = 9990,
    Success = 9999,
    Completed = Success
}
