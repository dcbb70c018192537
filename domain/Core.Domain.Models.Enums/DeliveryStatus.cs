namespace valdaRia.Core.Domain.Models.Enums;

// Email delivery status ids (EmailDeliveryReport.StatusId, JobTaskDetail.EmailStatusId).
public enum DeliveryStatus
{
    NoData = 0,
    QueuedAtEmailProvider = 2002,
    Failed = 9202,
    Delivered = 9999
}
