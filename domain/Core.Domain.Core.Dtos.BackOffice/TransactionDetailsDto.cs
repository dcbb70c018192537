namespace valdaRia.Core.Domain.Core.Dtos.BackOffice;

// A successful document with its RD delivery state (RdStatus null = not sent yet).
public class TransactionDetailsDto
{
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string SellerName { get; set; }
    public string BuyerName { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public int JtdStatus { get; set; }
    public int? RdStatus { get; set; }
    public string RdStatusName { get; set; }
    public DateTime? DateAutoSendRd { get; set; }
    public DateTime? DateSentRd { get; set; }
}
