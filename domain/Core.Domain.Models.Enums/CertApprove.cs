/*
 * Approval state values for certificates, stored as 0, 1 and 2.
 */
namespace valdaRia.Core.Domain.Models.Enums;

public enum CertApprove
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}
