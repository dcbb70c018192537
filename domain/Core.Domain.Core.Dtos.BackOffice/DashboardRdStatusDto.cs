/*
 * Back-office dashboard counts of documents grouped by RD delivery status.
 */
namespace valdaRia.Core.Domain.Core.Dtos.BackOffice;

public class DashboardRdStatusDto
{
    public int Success { get; set; }
    public int Rejected { get; set; }
    public int Pending { get; set; }
    public int Scheduled { get; set; }
}
