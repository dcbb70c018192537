/*
 * Reads, summarizes and updates the document rows of jobs. Summaries builds one projection per
 * document, with each delivery and state status taken from a correlated subquery. The V2
 * repository reuses it through its internal static form. OfCompany and DocumentGrid are the
 * untracked starting points for the list and grid queries, where a null or empty company code
 * means every company. The update methods either load tracked rows and save once through
 * Db.SaveChangesAsync, or run a bulk ExecuteUpdateAsync that skips the change tracker.
 */
using Microsoft.EntityFrameworkCore;
using ZonedDateTime;

namespace valdaRia.Core.Data.Repository;

public class JobTaskDetailRepository : Repository<JobTaskDetail>, IJobTaskDetailRepository
{
    public JobTaskDetailRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    // Documents with their step statuses. XML and PDF take the latest recorded state of that
    // step, else the document status; email, SMS and RD take the stored or latest reported status
    // (0 when none). DateStart is the start of the job. DataType is "Base".
    internal static IQueryable<JobTaskDetailSummary> Summaries(ValdaRiaDbContext db, IQueryable<JobTaskDetail> details) =>
        from d in details
        select new JobTaskDetailSummary
        {
            // Each status below comes from a correlated subquery in the same SQL statement. The
            // cast to int? makes FirstOrDefault return null when no row exists, so the ?? fallback
            // applies instead of a 0 status. StateType is upper-cased before comparing, so "xml"
            // and "Xml" states count too. DateStart falls back to the document's own DateCreated
            // when no job row carries its EtaxNo.
            EtaxNo = d.EtaxNo,
            CompanyCode = d.CompanyCode,
            ProductCode = d.ProductCode,
            TemplateNo = d.TemplateNo,
            DocumentNo = d.DocumentNo,
            DocumentType = d.DocumentType,
            RefDocumentNo = d.RefDocumentNo,
            DataType = "Base",
            DateDocument = d.DateDocument,
            SellerName = d.SellerName,
            SellerTaxNo = d.SellerTaxNo,
            BuyerName = d.BuyerName,
            BuyerTaxNo = d.BuyerTaxNo,
            Price = d.Price ?? 0,
            Vat = d.Vat ?? 0,
            Total = d.Total ?? 0,
            StatusId = d.StatusId,
            XmlStatus = db.JobTaskDetailStates.Where(s => s.EtaxNo == d.EtaxNo && s.DocumentNo == d.DocumentNo && s.StateType.ToUpper() == "XML")
                .OrderByDescending(s => s.DateCreated).Select(s => (int?)s.StatusId).FirstOrDefault() ?? d.StatusId,
            PdfStatus = db.JobTaskDetailStates.Where(s => s.EtaxNo == d.EtaxNo && s.DocumentNo == d.DocumentNo && s.StateType.ToUpper() == "PDF")
                .OrderByDescending(s => s.DateCreated).Select(s => (int?)s.StatusId).FirstOrDefault() ?? d.StatusId,
            EmailDeliveryStatus = d.EmailStatusId ?? db.EmailDeliveryReports.Where(r => r.EtaxNo == d.EtaxNo && r.DocumentNo == d.DocumentNo)
                .OrderByDescending(r => r.Id).Select(r => (int?)r.StatusId).FirstOrDefault() ?? 0,
            SmsDeliveryStatus = db.SmsdeliveryReports.Where(r => r.EtaxNo == d.EtaxNo && r.DocumentNo == d.DocumentNo)
                .OrderByDescending(r => r.Id).Select(r => (int?)r.StatusId).FirstOrDefault() ?? 0,
            TransferRdStatus = d.RdstatusId ?? 0,
            DateStart = db.JobTasks.Where(t => t.EtaxNo == d.EtaxNo).Select(t => (DateTime?)t.DateCreated).FirstOrDefault() ?? d.DateCreated,
            DateCompleted = d.DateCompleted
        };

    /// <summary>
    /// Untracked base query shared by GetTaskDetail, GetByTaskNo and DocumentGrid. A null or empty
    /// companyCode leaves out the company condition, so rows of all companies are returned.
    /// </summary>
    private IQueryable<JobTaskDetail> OfCompany(string companyCode) =>
        DbSet.AsNoTracking().Where(d => companyCode == null || companyCode == "" || d.CompanyCode == companyCode);

    /// <summary>
    /// Tracked, unlike the list queries, so the returned entity can be changed and then saved
    /// through Db.SaveChangesAsync. A null or empty companyCode matches any company.
    /// </summary>
    public Task<JobTaskDetail> GetByKey(string eTaxNo, string documentNo, string companyCode = null) =>
        DbSet.FirstOrDefaultAsync(d => d.EtaxNo == eTaxNo && d.DocumentNo == documentNo
            && (companyCode == null || companyCode == "" || d.CompanyCode == companyCode));

    /// <summary>
    /// Same lookup as GetByKey with no company condition at all. It returns the first match when
    /// several companies share the key.
    /// </summary>
    public Task<JobTaskDetail> GetByTaskEtaxNoAndDocumentNo(string eTaxNo, string documentNo) =>
        DbSet.FirstOrDefaultAsync(d => d.EtaxNo == eTaxNo && d.DocumentNo == documentNo);

    // The buyer block comes from the company's customer row of the buyer tax id, the template
    // token from the active token of the document's product and template.
    public Task<VwJobTaskDetailHistory> GetTaskDetail(string eTaxNo, string documentNo, string companyCode) =>
        (from d in OfCompany(companyCode)
         where d.EtaxNo == eTaxNo && d.DocumentNo == documentNo
         join c in Db.Customers on new { TaxId = d.BuyerTaxNo, d.CompanyCode } equals new { c.TaxId, c.CompanyCode } into cs
         from c in cs.DefaultIfEmpty()
         select new VwJobTaskDetailHistory
         {
             // The customer join is a left join via DefaultIfEmpty, so a document with no matching
             // customer row still returns, with its address fields null. BuyerTaxIdSchemeId
             // prefers the document's own scheme. The token ordering puts active tokens first and
             // then the newest, so when none is active the newest inactive token is returned
             // rather than null.
             ETaxNo = d.EtaxNo,
             DocumentNo = d.DocumentNo,
             DocumentType = d.DocumentType,
             CompanyCode = d.CompanyCode,
             TemplateToken = Db.TemplateTokens
                 .Where(t => t.CompanyCode == d.CompanyCode && t.ProductCode == d.ProductCode && t.TemplateNo == d.TemplateNo)
                 .OrderByDescending(t => t.IsActive).ThenByDescending(t => t.DateCreated).Select(t => t.Token).FirstOrDefault(),
             ConversationId = d.ConversationId,
             RefDocumentNo = d.RefDocumentNo,
             SellerTaxNo = d.SellerTaxNo,
             BuyerTaxNo = d.BuyerTaxNo,
             BuyerName = d.BuyerName,
             BuyerBranchCode = d.BuyerNo,
             BuyerTaxIdSchemeId = d.TaxIdSchemeId ?? c.TaxIdSchemeId,
             BuyerBuildingNumber = c.BuildingNumber,
             BuyerAddress = c.Address1,
             BuyerSubDistrictCode = c.SubDistrictCode,
             BuyerDistrictCode = c.DistrictCode,
             BuyerProvinceCode = c.ProvinceCode,
             BuyerCountryCode = c.CountryCode,
             BuyerPostCode = c.PostCode,
             EmailAddress1 = d.EmailAddress1,
             EmailAddress2 = d.EmailAddress2,
             SmstelNo = d.SmstelNo,
             Price = d.Price,
             DiscountName = d.DiscountName,
             Discount = d.Discount,
             Vat = d.Vat,
             IsVatIncluded = d.IsVatIncluded,
             Total = d.Total,
             Remark = d.Remark,
             DateCreated = d.DateCreated
         }).FirstOrDefaultAsync();

    /// <summary>
    /// Documents of one job created on or after dayRecordDisplayLimit, sorted by DocumentNo before
    /// the Syncfusion request is applied.
    /// </summary>
    public Task<ListWithIndexOf<JobTaskDetailSummary>> GetByTaskNo(string eTaxNo, SyncfusionDataAdapterRequest adapterRequest, string companyCode, DateTime dayRecordDisplayLimit) =>
        Summaries(Db, OfCompany(companyCode).Where(d => d.EtaxNo == eTaxNo && d.DateCreated >= dayRecordDisplayLimit))
            .OrderBy(d => d.DocumentNo).ToSyncfusionGridAsync(adapterRequest);

    /// <summary>
    /// Unlike OfCompany, the company code is always compared here, with no empty-means-all rule.
    /// When a number repeats, the most recently created row wins.
    /// </summary>
    public Task<JobTaskDetail> GetByDocumentNoAsync(string documentNo, string companyCode) =>
        DbSet.AsNoTracking().Where(d => d.DocumentNo == documentNo && d.CompanyCode == companyCode)
            .OrderByDescending(d => d.DateCreated).FirstOrDefaultAsync();

    public Task<List<JobTaskDetail>> GetByDocumentNoListAsync(List<string> documentNos, string companyCode)
    {
        // A null list becomes empty, so the query returns no rows instead of failing on Contains.
        var numbers = documentNos ?? new List<string>();
        return DbSet.AsNoTracking().Where(d => numbers.Contains(d.DocumentNo) && d.CompanyCode == companyCode)
            .OrderByDescending(d => d.DateCreated).ToListAsync();
    }

    // Generated documents are the successful ones; the others are those still pending
    // (below RejectedByRd).
    public Task<List<JobTaskDetail>> GetJobTaskDetailsByEtaxNoAsync(string eTaxNo, bool isGenerated)
    {
        var query = DbSet.AsNoTracking().Where(d => d.EtaxNo == eTaxNo);
        query = isGenerated
            ? query.Where(d => d.StatusId == (int)JobStatus.Success)
            : query.Where(d => d.StatusId < (int)JobStatus.RejectedByRd);
        // Sorted by DocumentNo in both branches.
        return query.OrderBy(d => d.DocumentNo).ToListAsync();
    }

    // Earlier documents with this number in the same product are cancelled (9990) by the revision.
    public Task UpdateStatusToReviseByDocumentNo(string documentNo, string companyCode, string productCode, string templateNo)
    {
        // One timestamp for every row. ExecuteUpdateAsync issues a single UPDATE without loading
        // entities, so no SaveChanges is needed, and entities already tracked in this context keep
        // their old values. Every matching row not yet Canceled is hit, so a revision already
        // saved with the same number, product and template would be cancelled as well. Rows
        // already Canceled keep their DateModified.
        var now = ZonedDateTimeHelper.Now;
        return DbSet.Where(d => d.DocumentNo == documentNo && d.CompanyCode == companyCode && d.ProductCode == productCode
                && d.TemplateNo == templateNo && d.StatusId != (int)JobStatus.Canceled)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.StatusId, (int)JobStatus.Canceled).SetProperty(d => d.DateModified, now));
    }

    /// <summary>
    /// Loads every document of the job as tracked entities, sets one status and timestamp, and
    /// saves once. The result is true once saving completes, including when the job has no
    /// documents.
    /// </summary>
    public async Task<bool> UpdateJobStatusByJobNo(string eTaxNo, JobStatus status)
    {
        var now = ZonedDateTimeHelper.Now;
        var details = await DbSet.Where(d => d.EtaxNo == eTaxNo).ToListAsync();
        foreach (var detail in details)
        {
            detail.StatusId = (int)status;
            detail.DateModified = now;
        }
        await Db.SaveChangesAsync();
        return true;
    }

    // Marks the given pending documents of the job as generated (Success).
    public async Task<int> UpdateJobTaskDetailsByDocuments(string eTaxNo, List<string> documentNos)
    {
        // A null or empty list returns 0 without touching the database.
        if (documentNos == null || documentNos.Count == 0) return 0;
        var now = ZonedDateTimeHelper.Now;
        // Documents at RejectedByRd or above, including ones already Success or Canceled, are left
        // out. The return value is the number of rows saved, so it can be lower than
        // documentNos.Count.
        var details = await DbSet.Where(d => d.EtaxNo == eTaxNo && documentNos.Contains(d.DocumentNo) && d.StatusId < (int)JobStatus.RejectedByRd).ToListAsync();
        foreach (var detail in details)
        {
            detail.StatusId = (int)JobStatus.Success;
            detail.DateModified = now;
            detail.DateCompleted = now;
        }
        return await Db.SaveChangesAsync();
    }

    public async Task<int> UpdateRDStatusAsync(string eTaxNo, string documentNo, TransferRdStatus? status)
    {
        var detail = await DbSet.FirstOrDefaultAsync(d => d.EtaxNo == eTaxNo && d.DocumentNo == documentNo);
        // 0 means no document has that job and document number. Otherwise the count comes from
        // SaveChangesAsync.
        if (detail == null) return 0;
        // A null status clears RdstatusId rather than leaving it as it was.
        detail.RdstatusId = (int?)status;
        detail.DateModified = ZonedDateTimeHelper.Now;
        return await Db.SaveChangesAsync();
    }

    public Task<bool> IsHaveDocumentByCompanyCode(string companyCode) =>
        DbSet.AnyAsync(d => d.CompanyCode == companyCode);

    /// <summary>
    /// True only for documents with an RD status set to something other than Skip.
    /// </summary>
    public Task<bool> IsHaveDocumentToRdByCompanyCode(string companyCode) =>
        DbSet.AnyAsync(d => d.CompanyCode == companyCode && d.RdstatusId != null && d.RdstatusId != (int)TransferRdStatus.Skip);

    /// <summary>
    /// Shared projection for the grid and its drop-downs, so the MUI filters resolve against the
    /// same columns in both. Unlike Summaries, EmailDeliveryStatus and SmsDeliveryStatus stay null
    /// when nothing is stored or reported.
    /// </summary>
    private IQueryable<JobTaskDetailSummaryDto> DocumentGrid(string companyCode) =>
        from d in OfCompany(companyCode)
        select new JobTaskDetailSummaryDto
        {
            EtaxNo = d.EtaxNo,
            CompanyCode = d.CompanyCode,
            DocumentNo = d.DocumentNo,
            DocumentType = d.DocumentType,
            RefDocumentNo = d.RefDocumentNo,
            DateDocument = d.DateDocument,
            SellerName = d.SellerName,
            SellerTaxNo = d.SellerTaxNo,
            BuyerName = d.BuyerName,
            BuyerTaxNo = d.BuyerTaxNo,
            Price = d.Price ?? 0,
            Vat = d.Vat ?? 0,
            Total = d.Total ?? 0,
            StatusId = d.StatusId,
            RdstatusId = d.RdstatusId,
            EmailDeliveryStatus = d.EmailStatusId ?? Db.EmailDeliveryReports.Where(r => r.EtaxNo == d.EtaxNo && r.DocumentNo == d.DocumentNo)
                .OrderByDescending(r => r.Id).Select(r => (int?)r.StatusId).FirstOrDefault(),
            SmsDeliveryStatus = Db.SmsdeliveryReports.Where(r => r.EtaxNo == d.EtaxNo && r.DocumentNo == d.DocumentNo)
                .OrderByDescending(r => r.Id).Select(r => (int?)r.StatusId).FirstOrDefault(),
            CreatedBy = d.CreatedBy,
            DateCreated = d.DateCreated
        };

    /// <summary>
    /// Newest first, with DocumentNo as tiebreaker so rows created at the same moment keep a fixed
    /// order across pages.
    /// </summary>
    public Task<MuiDataGridResponse<JobTaskDetailSummaryDto>> GetJobTaskDetailSummaryAsync(string companyCode, MuiDataGridQueryOption query) =>
        DocumentGrid(companyCode).OrderByDescending(d => d.DateCreated).ThenBy(d => d.DocumentNo).ToMuiGridAsync(query);

    // Drop-down entries hold the distinct values of the grid rows that match the other filters.
    public async Task<List<TextValue>> GetJobTaskDetailCreatedByDropdownItemsAsync(string companyCode, MuiDataGridQueryOption query)
    {
        // WhereMui applies the grid's filters before Distinct, so only creators visible under
        // those filters are offered. Null and empty creators are dropped.
        var values = await DocumentGrid(companyCode).WhereMui(query).Where(d => d.CreatedBy != null && d.CreatedBy != "")
            .Select(d => d.CreatedBy).Distinct().ToListAsync();
        // Display names for every creator are fetched in one query, then matched in memory.
        var names = await Db.Users.AsNoTracking().Where(u => values.Contains(u.UserId))
            .Select(u => new { u.UserId, u.DisplayName }).ToListAsync();
        // A creator with no user row, or only a blank display name, is shown by user id. Entries
        // are sorted by the shown text.
        return values.Select(v => new TextValue { Value = v, Text = names.FirstOrDefault(n => n.UserId == v && !string.IsNullOrWhiteSpace(n.DisplayName))?.DisplayName ?? v })
            .OrderBy(t => t.Text).ToList();
    }

    public async Task<List<TextValue>> GetJobTaskDetailSellerNameDropdownItemsAsync(string companyCode, MuiDataGridQueryOption query)
    {
        // Seller names serve as both text and value, sorted in the database.
        var values = await DocumentGrid(companyCode).WhereMui(query).Where(d => d.SellerName != null && d.SellerName != "")
            .Select(d => d.SellerName).Distinct().OrderBy(v => v).ToListAsync();
        return values.Select(v => new TextValue { Text = v, Value = v }).ToList();
    }

    public async Task<List<TextValue>> GetJobTaskDetailDocumentTypeDropdownItemsAsync(string companyCode, MuiDataGridQueryOption query)
    {
        // Sorted by document code, not by the Thai name shown.
        var values = await DocumentGrid(companyCode).WhereMui(query).Where(d => d.DocumentType != null && d.DocumentType != "")
            .Select(d => d.DocumentType).Distinct().OrderBy(v => v).ToListAsync();
        var documents = await Db.Documents.AsNoTracking().Where(d => values.Contains(d.DocumentCode)).ToListAsync();
        // A code with no Documents row is shown as the code itself.
        return values.Select(v => new TextValue { Value = v, Text = documents.FirstOrDefault(d => d.DocumentCode == v)?.DocumentNameTh ?? v }).ToList();
    }
}
