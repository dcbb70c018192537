/*
 * Back-office dashboard counts of documents, split by outcome, with Total alongside them.
 */
namespace valdaRia.Core.Domain.Core.Dtos.BackOffice;

public class DashboardDocumentCountDto
{
    public int Total { get; set; }
    public int Success { get; set; }
    public int Failed { get; set; }
    public int Pending { get; set; }
    public int Cancel { get; set; }
}
