namespace valdaRia.Domain.Core.ViewModels;

// Template data of the "Request Invoice" mail (template 136).
public class RequestInvoiceEmail
{
    public string companyName { get; set; }
    public int countDocument { get; set; }
}
