namespace valdaRia.Core.Domain.ViewModels;

// Delivery settings of an import delivery. eDeliveryType "1" sends an e-receipt mail,
// IsAlertbySMS "1" sends an SMS; CustomAction is e.g. "revise" or "SkipRD".
public class DeliveryInfo
{
    public string TemplateToken { get; set; }
    public string CompanyCode { get; set; }
    public string JobTaskRequestId { get; set; }
    public string CustomAction { get; set; }
    public string EmailAddress1 { get; set; }
    public string EmailAddress2 { get; set; }
    public List<string> CustomEmailAddresses { get; set; } = new();
    public string SMSTelNo1 { get; set; }
    public string eDeliveryType { get; set; }
    public string IsAlertbySMS { get; set; }
    // PDF password as sent; stored encrypted.
    public string Password { get; set; }
}
