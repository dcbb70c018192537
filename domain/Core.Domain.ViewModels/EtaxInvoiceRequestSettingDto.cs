namespace valdaRia.Core.Domain.ViewModels;

// The company profile and document type used for tax invoices requested through a marketplace.
public class EtaxInvoiceRequestSettingDto
{
    public int? CompanyProfileId { get; set; }
    public string DocumentCode { get; set; }
}
