/*
 * Returns one page of successful job task records for a company within a date range, each joined
 * to its delivery reports by conversation ID. GetAllTransaction turns the two date strings into a
 * range with ParseStringToDate. It then builds one query, counts every matching row, and fetches
 * the page newest first. Each row's report status becomes a label through GetRdStatusName. A job
 * with several reports yields one row per report, and a job with none yields one row whose report
 * fields are null.
 */
using valdaRia.Core.Domain.Core.Dtos.BackOffice;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Application.Services
{
    public class BofTransactionV2Service(ValdaRiaDbContext dbContext) : IBofTransactionV2Service
    {
        private readonly ValdaRiaDbContext _dbContext = dbContext;

        public async Task<PagedResponse<TransactionDetailsDto>> GetAllTransaction(
            string companyCode,
            string dateStart,
            string dateEnd,
            int page,
            int pageSize,
            CancellationToken cancellationToken)
        {
            var parsedDate = ParseStringToDate(dateStart, dateEnd);
            // An unparseable date, or one equal to DateTime.MinValue, returns null rather than an
            // empty page.
            if (!parsedDate.HasValue) return null;

            var jtdQuery = _dbContext.JobTaskDetails
                .Where(jtd =>
                    jtd.CompanyCode == companyCode &&
                    jtd.StatusId == (int)JobStatus.Success &&
                    jtd.DateDocument >= parsedDate.Value.Item1 && jtd.DateDocument < parsedDate.Value.Item2);

            var rdGroupQuery = _dbContext.RdDeliveryReports;

            // GroupJoin followed by SelectMany over DefaultIfEmpty makes a left outer join, so rd
            // is null when no report shares the conversation ID.
            var query = jtdQuery
                .GroupJoin(rdGroupQuery,
                    jtd => jtd.ConversationId,
                    rd => rd.ConversationId,
                    (jtd, rdGroup) => new { jtd, rdGroup })
                .SelectMany(x => x.rdGroup.DefaultIfEmpty(), (x, rd) => new
                {
                    x.jtd.DocumentNo,
                    x.jtd.DocumentType,
                    x.jtd.SellerName,
                    x.jtd.BuyerName,
                    x.jtd.DateCreated,
                    x.jtd.CreatedBy,
                    JtdStatus = x.jtd.StatusId,
                    RdStatus = rd != null ? rd.StatusId : (int?)null,
                    DateAutoSendRd = x.jtd.DateAutoSendRd,
                    DateSentRd = rd != null ? rd.DateSent : (DateTime?)null
                });

            // The count covers the whole unpaged query, so TotalRowCount and Count both report the
            // total across all pages.
            var totalCount = await query.CountAsync(cancellationToken);

            // Page numbers start at zero: page 2 with pageSize 20 skips 40 rows and returns rows
            // 41 to 60.
            var pagedData = await query
                .OrderByDescending(x => x.DateCreated)
                .Skip(page * pageSize)
                .Take(pageSize)
                .ToListAsync(cancellationToken);

            // Labels are added in memory after ToListAsync, because GetRdStatusName is a C# method
            // that runs on the loaded rows.
            var mappedResult = pagedData.Select(x => new TransactionDetailsDto
            {
                DocumentNo = x.DocumentNo,
                DocumentType = x.DocumentType,
                SellerName = x.SellerName,
                BuyerName = x.BuyerName,
                DateCreated = x.DateCreated,
                CreatedBy = x.CreatedBy,
                JtdStatus = x.JtdStatus,
                RdStatus = x.RdStatus,
                RdStatusName = GetRdStatusName(x.RdStatus),
                DateAutoSendRd = x.DateAutoSendRd,
                DateSentRd = x.DateSentRd
            }).ToList();

            return new PagedResponse<TransactionDetailsDto>
            {
                Page = page,
                PageSize = pageSize,
                NextCursor = null,
                TotalRowCount = totalCount,
                PropertySummaries = null,
                Result = mappedResult,
                Count = totalCount
            };
        }

        /// <summary>
        /// A null status means no report was joined and is shown as "Schedule Send". Any value
        /// outside the four listed cases is shown as "Unknown Status".
        /// </summary>
        private string GetRdStatusName(int? statusId) =>
            !statusId.HasValue ? "Schedule Send" :
            statusId.Value switch
            {
                (int)TransferRdStatus.Accepted => "RD Accepted",
                (int)TransferRdStatus.Rejected => "RD Rejected",
                (int)TransferRdStatus.Waiting => "Waiting for RD",
                (int)TransferRdStatus.Acknowledged => "RD Acknowledged",
                _ => "Unknown Status"
            };

        /// <summary>
        /// Builds a half-open range from the start of the first day up to midnight after the last
        /// day. An end date on the 5th becomes an exclusive bound at 00:00 on the 6th, so every
        /// time on the 5th is included.
        /// </summary>
        private static (DateTime, DateTime)? ParseStringToDate(string dateStart, string dateEnd)
        {
            if (!DateTime.TryParse(dateStart, out var parsedDateStart) ||
                parsedDateStart == DateTime.MinValue || !DateTime.TryParse(dateEnd, out var parsedDateEnd) ||
                parsedDateEnd == DateTime.MinValue) return null;

            var startDate = parsedDateStart.Date;
            var endDatePlusOne = parsedDateEnd.Date.AddDays(1);

            return (startDate, endDatePlusOne);
        }
    }
}
