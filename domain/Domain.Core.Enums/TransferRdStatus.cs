namespace valdaRia.Domain.Core.Enums;

// Revenue Department transfer status ids, stored in JobTaskDetail.RdstatusId.
public enum TransferRdStatus
{
    Waiting = 4001,
    Acknowledged = 4002,
    Accepted = 4003,
    Rejected = 4004,
    ReProcess = 4005,
    Failed = 4008,
    Skip = 4009
}
