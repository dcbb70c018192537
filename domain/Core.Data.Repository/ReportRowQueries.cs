/*
 * Holds query pieces that callers compose: status constants, date-range helpers, a projection of
 * documents into daily report rows, and the email and SMS delivery summaries. Every method returns
 * an unexecuted IQueryable, so callers can add filters, ordering and paging before the database is
 * queried. EndExclusive turns an inclusive end into an exclusive bound: midnight of a day becomes
 * midnight of the next day, and any other time gains 10 ticks (one microsecond), so that instant
 * itself still passes a less-than test.
 */
namespace valdaRia.Core.Data.Repository;

// Row queries shared by the report, delivery and dashboard repositories.
internal static class ReportRowQueries
{
    /// <summary>
    /// Kept as int constants so the statuses compare directly with the integer StatusId columns
    /// inside query expressions.
    /// </summary>
    public const int Success = (int)JobStatus.Success;
    public const int Canceled = (int)JobStatus.Canceled;

    /// <summary>
    /// Case-insensitive map from entity-style field names to the ReportJobTaskDaily properties that
    /// hold them, so for example "price" resolves to Amount.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DailyAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [nameof(ReportJobTaskDaily.DateDocument)] = nameof(ReportJobTaskDaily.DocumentDate),
        [nameof(ReportJobTaskDaily.Price)] = nameof(ReportJobTaskDaily.Amount),
        [nameof(ReportJobTaskDaily.DisplayName)] = nameof(ReportJobTaskDaily.EmployeeName),
        [nameof(ReportJobTaskDaily.DateCreated)] = nameof(ReportJobTaskDaily.CreatedDate),
    };

    // A date-only end includes that whole day.
    public static DateTime EndExclusive(DateTime end) => end.TimeOfDay == TimeSpan.Zero ? end.AddDays(1) : end.AddTicks(10);

    /// <summary>
    /// Only DateDocument, in any letter case, counts as the document date. Any other value,
    /// including null, makes InRange filter on DateCreated.
    /// </summary>
    public static bool IsDocumentDate(string dateField) =>
        string.Equals(dateField, nameof(JobTaskDetail.DateDocument), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The range is half-open, including from and excluding toExclusive, so back-to-back ranges
    /// never count a document twice.
    /// </summary>
    public static IQueryable<JobTaskDetail> InRange(this IQueryable<JobTaskDetail> details, string dateField, DateTime from, DateTime toExclusive) =>
        IsDocumentDate(dateField)
            ? details.Where(d => d.DateDocument >= from && d.DateDocument < toExclusive)
            : details.Where(d => d.DateCreated >= from && d.DateCreated < toExclusive);

    // Issued documents: successful ones and those cancelled after issue.
    public static IQueryable<JobTaskDetail> Issued(this IQueryable<JobTaskDetail> details) =>
        details.Where(d => d.StatusId == Success || d.StatusId == Canceled);

    /// <summary>
    /// The left joins keep documents whose product or modifying user is missing. GroupName and
    /// ProductGroupName both take the product's group name and are then null, and EmployeeName
    /// falls back to the raw ModifiedBy value. dataType is copied into every row unchanged.
    /// </summary>
    public static IQueryable<ReportJobTaskDaily> DailyRows(ValdaRiaDbContext db, IQueryable<JobTaskDetail> details, string dataType) =>
        from d in details
        join p in db.Products on new { d.ProductCode, d.TemplateNo } equals new { p.ProductCode, p.TemplateNo } into pp
        from p in pp.DefaultIfEmpty()
        join u in db.Users on d.ModifiedBy equals u.UserId into uu
        from u in uu.DefaultIfEmpty()
        select new ReportJobTaskDaily
        {
            EtaxNo = d.EtaxNo,
            DocumentNo = d.DocumentNo,
            DocumentType = d.DocumentType,
            DocumentDate = d.DateDocument,
            SellerName = d.SellerName,
            SellerTaxNo = d.SellerTaxNo,
            BuyerTaxNo = d.BuyerTaxNo,
            BuyerName = d.BuyerName,
            Amount = d.Price,
            Discount = d.Discount,
            Vat = d.Vat,
            Total = d.Total,
            DataType = dataType,
            RefDocumentNo = d.RefDocumentNo,
            RefDocumentDate = d.RefDocumentDate,
            Purpose = d.Purpose,
            GroupName = p.ProductGroupName,
            ProductGroupName = p.ProductGroupName,
            StatusId = d.StatusId,
            EmployeeName = u.DisplayName ?? d.ModifiedBy,
            CreatedDate = d.DateCreated
        };

    /// <summary>
    /// Newest document date first, then newest creation time, with DocumentNo ascending as the last
    /// tie-break.
    /// </summary>
    public static IOrderedQueryable<ReportJobTaskDaily> DefaultDailyOrder(IQueryable<ReportJobTaskDaily> q) =>
        q.OrderByDescending(o => o.DocumentDate).ThenByDescending(o => o.CreatedDate).ThenBy(o => o.DocumentNo);

    // StatusGroup: 0 waiting, 1 success, 2 failed, 3 cancelled (the document was cancelled).
    public static IQueryable<EmailDeliveryReportSummary> EmailSummaries(ValdaRiaDbContext db, string companyCode, string templateNo = null) =>
        from e in db.EmailDeliveryReports
        join d in db.JobTaskDetails on new { e.EtaxNo, e.DocumentNo } equals new { d.EtaxNo, d.DocumentNo }
        join j in db.JobTasks on e.EtaxNo equals j.EtaxNo
        join p in db.Products on new { d.ProductCode, d.TemplateNo } equals new { p.ProductCode, p.TemplateNo } into pp
        from p in pp.DefaultIfEmpty()
        where e.CompanyCode == companyCode && (templateNo == null || d.TemplateNo == templateNo)
        select new EmailDeliveryReportSummary
        {
            // An email report is kept only if it matches a detail on both EtaxNo and DocumentNo
            // and a job task on EtaxNo, and a null templateNo keeps all templates. StatusGroup is
            // tested in order, so a cancelled document shows 3 even when its email was delivered,
            // and only statuses from 9100 up to below Canceled count as failed.
            EtaxNo = e.EtaxNo,
            DateCycle = j.DateCycle ?? j.DateCreated,
            ProductCode = d.ProductCode,
            ProductName = p.ProductName,
            DocumentNo = e.DocumentNo,
            DocumentType = d.DocumentType,
            BuyerName = d.BuyerName,
            EmailAddress = e.EmailAddress,
            DateStart = e.DateSent,
            StatusId = e.StatusId,
            StatusGroup = d.StatusId == Canceled ? 3 : e.StatusId == (int)DeliveryStatus.Delivered ? 1 : e.StatusId >= 9100 && e.StatusId < Canceled ? 2 : 0,
            Message = e.Message
        };

    public static IQueryable<SmsDeliveryReportSummary> SmsSummaries(ValdaRiaDbContext db, string companyCode, string templateNo = null) =>
        from s in db.SmsdeliveryReports
        join d in db.JobTaskDetails on new { s.EtaxNo, s.DocumentNo } equals new { d.EtaxNo, d.DocumentNo }
        join j in db.JobTasks on s.EtaxNo equals j.EtaxNo
        join p in db.Products on new { d.ProductCode, d.TemplateNo } equals new { p.ProductCode, p.TemplateNo } into pp
        from p in pp.DefaultIfEmpty()
        where s.CompanyCode == companyCode && (templateNo == null || d.TemplateNo == templateNo)
        select new SmsDeliveryReportSummary
        {
            // The joins and template filter match the email summary, but a StatusId of 9999 counts
            // as delivered here. DateStart falls back from DateSent to DateModified to the
            // document's DateCreated, so an unsent message still gets a date for filtering and
            // sorting.
            EtaxNo = s.EtaxNo,
            DateCycle = j.DateCycle ?? j.DateCreated,
            ProductCode = d.ProductCode,
            ProductName = p.ProductName,
            DocumentNo = s.DocumentNo,
            DocumentType = d.DocumentType,
            BuyerName = d.BuyerName,
            SmstelNo = s.SmstelNo,
            DateStart = s.DateSent ?? s.DateModified ?? d.DateCreated,
            StatusId = s.StatusId,
            StatusGroup = d.StatusId == Canceled ? 3 : s.StatusId == 9999 ? 1 : s.StatusId >= 9100 && s.StatusId < Canceled ? 2 : 0,
            Message = s.Message
        };
}
