/*
 * The numbers are stored in history rows and run from 1 to 20 without gaps. Renumbering a member
 * would relabel existing events, so a new event needs the next free value.
 */
namespace valdaRia.Core.Domain.Models.Enums;

// Document timeline event ids (JobTaskDetailHistory.EventId).
public enum EventHistoryType
{
    System = 1,
    Created = 2,
    UpdateRequest = 3,
    CreatedReversation = 4,
    CreatedAdjustment = 5,
    Revise = 6,
    Revised = 7,
    SentEmail = 8,
    FailedSentEmail = 9,
    DeliveredEmail = 10,
    SentSms = 11,
    FailedSentSms = 12,
    DeliveredSms = 13,
    SendCompleted = 14,
    ResendCompleted = 15,
    SendFailedEbounce = 16,
    SendCancelled = 17,
    SentToTaxAuthority = 18,
    Accepted = 19,
    Error = 20
}
