/*
 * Lists one company's failed email deliveries for a detail report. It reads the delivery reports
 * directly from the context and joins job task details to get the buyer name.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class EmailDeliveryReportSummaryRepository : IEmailDeliveryReportSummaryRepository
{
    private readonly ValdaRiaDbContext db;

    public EmailDeliveryReportSummaryRepository(ValdaRiaDbContext context)
    {
        db = context;
    }

    // Failed deliveries whose last send or status change is at or after dateFrom.
    public async Task<List<EmailDeliveryReportViewModel>> GetEmailReportDetail(string companyCode, DateTime dateFrom, CancellationToken cancellationToken)
    {
        // This is a left join on eTax and document number, so a report without a job task detail
        // still appears with a null BuyerName. A report that matches several details appears once
        // for each of them. A report with neither date set fails the date test and is left out.
        return await (from e in db.EmailDeliveryReports
                      join d in db.JobTaskDetails on new { e.EtaxNo, e.DocumentNo } equals new { d.EtaxNo, d.DocumentNo } into dd
                      from d in dd.DefaultIfEmpty()
                      where e.CompanyCode == companyCode && e.StatusId == (int)DeliveryStatus.Failed
                            && (e.DateModified ?? e.DateSent) >= dateFrom
                      orderby e.DateSent descending, e.Id
                      select new EmailDeliveryReportViewModel
                      {
                          // DateSent falls back to DateModified, then to dateFrom, so the view
                          // model always gets a date.
                          DocumentNo = e.DocumentNo,
                          BuyerName = d.BuyerName,
                          EmailAddress = e.EmailAddress,
                          DateSent = e.DateSent ?? e.DateModified ?? dateFrom,
                          Message = e.Message
                      }).ToListAsync(cancellationToken);
    }
}
