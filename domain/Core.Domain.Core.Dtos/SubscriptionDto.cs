namespace valdaRia.Core.Domain.Core.Dtos;

// A client's subscription (stored Subscription or built from the Client Portal reply).
// StatusId 11001 and 11003 are active.
public class SubscriptionDto
{
    public int SubscriptionId { get; set; }
    public string CompanyCode { get; set; }
    public string RefClientId { get; set; }
    public string PlanCode { get; set; }
    public int StatusId { get; set; }
    public int LimitTransaction { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public decimal SmsCoin { get; set; }
    public SubscriptionDetailDto SubscriptionDetails { get; set; }
}
