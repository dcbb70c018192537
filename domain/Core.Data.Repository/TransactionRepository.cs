/*
 * Counts issued documents, and how many of them have at least one SMS or email delivery report.
 * The count covers either all companies of a client or one company. Both public methods build a
 * document query and pass it to CountAsync, which runs three separate count queries on it.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

// Transactions are issued documents (successful or cancelled after issue), counted by creation date.
public class TransactionRepository : ITransactionRepository
{
    private readonly ValdaRiaDbContext db;

    public TransactionRepository(ValdaRiaDbContext context)
    {
        db = context;
    }

    // Documents of every company of the Client Portal client created in the range (bounds inclusive).
    public Task<TransactionReportResponseModel> GetTransactionCountAsync(TransactionReportRequestModel model)
    {
        // A null model or client id falls back to 0, so only companies whose RefClientId is 0 are
        // matched.
        var clientId = model?.ClientId ?? 0;
        // Kept as a query, so the company filter is sent as a subquery rather than a loaded list.
        var companyCodes = db.Companies.Where(c => c.RefClientId == clientId).Select(c => c.CompanyCode);
        var details = db.JobTaskDetails.Issued().Where(d => companyCodes.Contains(d.CompanyCode));
        if (model?.StartDate != null)
        {
            var start = model.StartDate.Value;
            details = details.Where(d => d.DateCreated >= start);
        }
        if (model?.EndDate != null)
        {
            var end = ReportRowQueries.EndExclusive(model.EndDate.Value);
            details = details.Where(d => d.DateCreated < end);
        }
        return CountAsync(details);
    }

    public Task<TransactionReportResponseModel> GetTransactionCountByCompanyCodeAsync(string companyCode)
    {
        return CountAsync(db.JobTaskDetails.Issued().Where(d => d.CompanyCode == companyCode));
    }

    /// <summary>
    /// A document with several SMS or email reports counts once in its column. The three counts are
    /// awaited one after another on the same context.
    /// </summary>
    private async Task<TransactionReportResponseModel> CountAsync(IQueryable<JobTaskDetail> details)
    {
        return new TransactionReportResponseModel
        {
            JobQty = await details.CountAsync(),
            SmsQty = await details.CountAsync(d => db.SmsdeliveryReports.Any(s => s.EtaxNo == d.EtaxNo && s.DocumentNo == d.DocumentNo)),
            EmailQty = await details.CountAsync(d => db.EmailDeliveryReports.Any(e => e.EtaxNo == d.EtaxNo && e.DocumentNo == d.DocumentNo))
        };
    }
}
