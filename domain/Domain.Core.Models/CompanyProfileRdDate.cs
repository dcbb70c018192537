/*
 * A profile's RD sending schedule together with its next automatic send date.
 */
namespace valdaRia.Domain.Core.Models;

public class CompanyProfileRdDate
{
    public string CompanyProfileCode { get; set; }
    public AutoSendRdType? AutoSendRdType { get; set; }
    public int? AutoSendRdCustomDay { get; set; }
    public DateTime? NextDateAutoSendRd { get; set; }
}
