namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailDeliveryReportSummaryRepository
{
    // Deliveries of the company sent since the given date.
    Task<List<EmailDeliveryReportViewModel>> GetEmailReportDetail(string companyCode, DateTime dateFrom, CancellationToken cancellationToken);
}
