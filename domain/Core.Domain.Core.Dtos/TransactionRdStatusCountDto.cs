namespace valdaRia.Core.Domain.Core.Dtos;

// Documents of a company counted by their latest RD delivery status (Scheduled = not sent yet).
public class TransactionRdStatusCountDto
{
    public int Total { get; set; }
    public int Success { get; set; }
    public int Rejected { get; set; }
    public int Pending { get; set; }
    public int Scheduled { get; set; }
}
