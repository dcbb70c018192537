/*
 * Carries the fields of one email delivery report, and EmailDeliveryCommandHandler copies them one
 * to one into a new EmailDeliveryReport.
 */
using MediatR;

namespace valdaRia.Core.Domain.Commands;

public class AddEmailDeliveryReportCommand : IRequest<bool>
{
    public string EtaxNo { get; set; }
    public string CompanyCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string DocumentNo { get; set; }
    public string EmailAddress { get; set; }
    public int StatusId { get; set; }
    public int EmailTemplateId { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// When this is null, the handler stamps the current zoned time instead.
    /// </summary>
    public DateTime? DateSent { get; set; }
}
