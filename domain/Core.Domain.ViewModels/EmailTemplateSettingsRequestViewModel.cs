/*
 * Request that assigns an email template to each document type, one string per type; combined
 * types such as Invoice_TaxInvoice have their own entry apart from Invoice and TaxInvoice.
 */
namespace valdaRia.Core.Domain.ViewModels;

// Template display id ("ET001" ...) per document type.
public class EmailTemplateSettingsRequestViewModel
{
    public string Invoice { get; set; }
    public string DebitNote { get; set; }
    public string CreditNote { get; set; }
    public string Receipt { get; set; }
    public string TaxInvoice { get; set; }
    public string Invoice_TaxInvoice { get; set; }
    public string Receipt_TaxInvoice { get; set; }
    public string DeliveryOrder_TaxInvoice { get; set; }
    public string AbbreviatedTaxInvoice { get; set; }
    public string Receipt_AbbreviatedTaxInvoice { get; set; }
}
