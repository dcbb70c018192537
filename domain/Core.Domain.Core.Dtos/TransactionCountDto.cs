namespace valdaRia.Core.Domain.Core.Dtos;

// Documents of a company counted by their latest SMS or email delivery status.
public class TransactionCountDto
{
    public int Total { get; set; }
    public int Success { get; set; }
    public int Queuing { get; set; }
    public int Error { get; set; }
    public int Cancel { get; set; }
}
