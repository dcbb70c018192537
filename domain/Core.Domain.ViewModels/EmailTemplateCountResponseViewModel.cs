/*
 * Wraps the custom email template counts of a company in Data.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class EmailTemplateCountResponseViewModel
{
    public EmailTemplateCount Data { get; set; }
}
