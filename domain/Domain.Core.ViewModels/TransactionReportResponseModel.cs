namespace valdaRia.Domain.Core.ViewModels;

// Transaction counts of a client or company: JobQty documents, of which SmsQty sent by SMS and
// EmailQty by mail.
public class TransactionReportResponseModel
{
    public int JobQty { get; set; }
    public int SmsQty { get; set; }
    public int EmailQty { get; set; }
}
