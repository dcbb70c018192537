/*
 * Holds the display data of one job document as settable properties; only JobTaskDetailItems
 * starts non-null, so every other reference property stays null until a mapper assigns it.
 */
namespace valdaRia.Core.Application.ViewModels.JobTasks;

// One document of a job with its buyer, items and download flags (mapped from
// VwJobTaskDetailHistory). Kept in the domain project so IJobTaskService can name it.
public class JobTaskDetailViewModel
{
    public string ConversationId { get; set; }
    public string ETaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string BuyerTaxNo { get; set; }
    public string BuyerName { get; set; }
    public string SellerTaxNo { get; set; }
    public string EmailAddress1 { get; set; }
    public string EmailAddress2 { get; set; }
    /// <summary>
    /// This list has no initializer, unlike JobTaskDetailItems, so it is null until assigned.
    /// </summary>
    public List<string> EmailAddresses { get; set; }
    public string SmstelNo { get; set; }
    public string RefDocumentNo { get; set; }
    public string TemplateToken { get; set; }
    /// <summary>
    /// Not nullable, so a value never assigned reads as DateTime.MinValue.
    /// </summary>
    public DateTime DateCreated { get; set; }
    /// <summary>
    /// The amounts are nullable decimals, so a missing value stays null instead of becoming zero.
    /// </summary>
    public decimal? Price { get; set; }
    public string DiscountName { get; set; }
    public decimal? Discount { get; set; }
    public decimal? Vat { get; set; }
    public bool IsVatIncluded { get; set; }
    public decimal? Total { get; set; }
    public string Remark { get; set; }
    public bool IsDowloadPdf { get; set; }
    public bool IsDowloadXml { get; set; }
    public CustomerDetail CustomerDetail { get; set; }
    /// <summary>
    /// Starts as an empty list, so items can be added without a null check.
    /// </summary>
    public List<JobTaskDetailItemDto> JobTaskDetailItems { get; set; } = new();
}
