/*
 * Entity for a client's subscription: plan, validity window, transaction limit, and coin and
 * credit balances. Coin pricing is held in SubscriptionDetails.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// The stored Client Portal subscription of a client.
public class Subscription
{
    [Key]
    public int SubscriptionId { get; set; }
    public string CompanyCode { get; set; }
    /// <summary>
    /// Stored as a string, while FlowAccountIntegrationSetting and LineIntegrationSetting carry
    /// RefClientId as an int, so matching them needs a conversion.
    /// </summary>
    public string RefClientId { get; set; }
    public string PlanCode { get; set; }
    // 11001 and 11003 are active.
    public int StatusId { get; set; }
    public int LimitTransaction { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public decimal SmsCoin { get; set; }
    public decimal CreditBalance { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? DateModified { get; set; }

    public ICollection<SubscriptionDetail> SubscriptionDetails { get; set; } = new List<SubscriptionDetail>();
}
