/*
 * Integration tests for the report, dashboard, delivery-report, transfer, transaction and
 * custom-email services, each resolved from a dependency-injection scope supplied by a shared
 * class fixture and run against one database. Each test first awaits Seeded, which writes a fixed
 * set of companies, jobs, documents and delivery rows once and then returns a fresh scope, so
 * every expected count traces back to that known data. Some tests add rows under company codes of
 * their own, and one changes a company setting and restores it. Spreadsheets are read back with
 * EPPlus or NPOI, and the custom-domain test starts a local dnsmasq and builds its own service
 * provider whose DNS port points at it.
 */
using System.Diagnostics;
using HttpStatusCode = valdaRia.Domain.Core.Enums.HttpStatusCode;
using System.Net.Sockets;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using OfficeOpenXml;
using valdaRia.Core.Domain.Core.Dtos.BackOffice;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Host;
using valdaRia.Stubs.Services.StandIn;
using Xunit;

namespace valdaRia.Tests;

public class ReportTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    /// <summary>
    /// Codes of the two seeded companies. The second has EnabledFeatures.BlsCompanyReport set, and
    /// every BLS-layout assertion runs against it.
    /// </summary>
    private const string Co = "RPT1";
    private const string Bls = "RPTBLS";
    /// <summary>
    /// RefClientId of the first company only. C19 queries by it, and C11 expects it back next to a
    /// null for the second company.
    /// </summary>
    private const int ClientId = 7701;
    /// <summary>
    /// The company GUIDs are also the tenant ids of the seeded profiles. The dnsmasq fixture
    /// publishes CoGuid in the site-id TXT record of the good domain, and C16 expects that record
    /// to verify.
    /// </summary>
    private static readonly Guid CoGuid = Guid.Parse("5e1f0000-0000-0000-0000-000000000001");
    private static readonly Guid BlsGuid = Guid.Parse("5e1f0000-0000-0000-0000-000000000002");
    /// <summary>
    /// Every seeded job, document, SMS and email row of a company shares one of these etax numbers,
    /// so the services can join those rows on it.
    /// </summary>
    private static readonly Guid JobEtax = Guid.Parse("5e1f0000-0000-0000-0000-0000000000a1");
    private static readonly Guid BlsEtax = Guid.Parse("5e1f0000-0000-0000-0000-0000000000b1");
    // A day two days back at 10:00: every seeded document is created and dated then.
    private static readonly DateTime Day = DateTime.Today.AddDays(-2);
    /// <summary>
    /// Seeded jobs, documents and in-range deliveries all use At. Ds is the same day as a
    /// yyyy-MM-dd string for the APIs that take text dates.
    /// </summary>
    private static readonly DateTime At = Day.AddHours(10);
    private static readonly string Ds = Day.ToString("yyyy-MM-dd");
    /// <summary>
    /// Grid asks for page 0 with 25 rows, enough for every seeded row of a company. Take10 is the
    /// adapter-style request, and RequiresCounts asks for the total count as well as the page.
    /// </summary>
    private static readonly MuiDataGridQueryOption Grid = new() { Page = 0, PageSize = 25 };
    private static readonly SyncfusionDataAdapterRequest Take10 = new() { Take = 10, RequiresCounts = true };
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Resolves from the given scope, so services fetched from one scope share its DbContext.
    /// GetRequiredService throws if the type is not registered.
    /// </summary>
    private T Get<T>(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// VAT is 7% of the price and the total is 107%: price 100 gives Vat 7 and Total 107, and price
    /// 900 gives Total 963. The 18-character buyer tax number is what C1 and C6 expect split into a
    /// 13-character tax id and the branch "00001".
    /// </summary>
    private static JobTaskDetail Doc(string company, Guid etax, string no, string type, int status, decimal price, string product = "P1") => new()
    {
        EtaxNo = etax.ToString(), DocumentNo = no, CompanyCode = company, ProductCode = product, TemplateNo = "T1",
        DocumentType = type, DateDocument = At, DateCreated = At, StatusId = status, Price = price, Vat = price * 0.07m,
        Total = price * 1.07m, SellerName = company + " Seller", SellerTaxNo = "010555123456700000", BuyerName = "Buyer " + no,
        BuyerTaxNo = "010555999999900001", ModifiedBy = "u1"
    };

    /// <summary>
    /// Writes all shared test data in its own scope, which is disposed on return, so the later
    /// scopes of the tests start with contexts that track nothing.
    /// </summary>
    private async Task SeedAsync()
    {
        await using var scope = fixture.Scope();
        var db = Get<ValdaRiaDbContext>(scope);
        // Tests in this class share the fixture's database and each one calls this method, so the
        // presence of company Co marks the data as written. Rows that tests add later are never
        // removed.
        if (await db.Companies.AnyAsync(c => c.CompanyCode == Co)) return;
        // Only Co gets a client id and a comma-separated alert list of two addresses, and C18
        // expects one mail for each address. Both companies show 30 days of records; the Rules
        // test lowers this to 1 and sets it back.
        db.Companies.AddRange(
            new Company { CompanyCode = Co, CompanyName = "Report Co", GuId = CoGuid, RefClientId = ClientId, DayOfRecordDisplay = 30, EmailAlert = "alert1@rc.test,alert2@rc.test" },
            new Company { CompanyCode = Bls, CompanyName = "Bls Co", GuId = BlsGuid, DayOfRecordDisplay = 30, EnabledFeatures = EnabledFeatures.BlsCompanyReport });
        // ProductName appears in the daily rows ("Product One"), and the group name of PB appears
        // in the BLS workbook file name.
        db.Products.AddRange(
            new Product { ProductCode = "P1", TemplateNo = "T1", CompanyCode = Co, ProductName = "Product One", ProductGroupName = "GroupA" },
            new Product { ProductCode = "PB", TemplateNo = "T1", CompanyCode = Bls, ProductName = "Bls Product", ProductGroupName = "GroupB" });
        // The user id matches the ModifiedBy of every Doc and the sub claim that SignIn sets for
        // C16.
        db.Users.Add(new User { UserId = "u1", CompanyCode = Co, DisplayName = "Somchai" });
        JobTask Job(string company, Guid etax, string order, string product, int status) =>
            new() { EtaxNo = etax.ToString(), JobOrderNo = order, CompanyCode = company, ProductCode = product, TemplateNo = "T1", StatusId = status, DateCycle = Day, DateCreated = At };
        // JO1 carries Co's documents and the data file name that C12 reads back. JO2 has a fresh
        // etax, so no document joins it, and C5 expects no summary row for it. JB1 belongs to the
        // second company.
        var jo1 = Job(Co, JobEtax, "JO1", "P1", 9999);
        jo1.DataFileName = "jobs.csv";
        db.JobTasks.AddRange(jo1, Job(Co, Guid.NewGuid(), "JO2", "P1", 9101), Job(Bls, BlsEtax, "JB1", "PB", 9999));
        // Co gets five documents: INV1 (100), INV2 (200), credit note CN1 (type 81, 50, referring
        // to INV1), INV3 (300, with an error message and another status) and INV4 (400, a third
        // status). The tests count INV1, INV2 and CN1 as succeeded, INV3 as failed and INV4 as
        // canceled, giving C8's (5, 3, 1, 1) and daily sums of 100 + 200 + 50 = 350.
        var inv1 = Doc(Co, JobEtax, "INV1", "380", 9999, 100m);
        // INV1 and INV2 differ in email and RD status. Each ConversationId matches an
        // RdDeliveryReport row, and C12 reads INV1's RD status "4003" and the RD row's send time
        // through that link.
        inv1.EmailStatusId = 9999; inv1.RdstatusId = 4003; inv1.ConversationId = "CONV1";
        var inv2 = Doc(Co, JobEtax, "INV2", "380", 9999, 200m);
        inv2.EmailStatusId = 9202; inv2.RdstatusId = 4001; inv2.ConversationId = "CONV2";
        var cn1 = Doc(Co, JobEtax, "CN1", "81", 9999, 50m);
        cn1.RefDocumentNo = "INV1";
        var bad = Doc(Co, JobEtax, "INV3", "380", 9101, 300m);
        bad.ErrorMessage = "Buyer tax id is invalid";
        var canceled = Doc(Co, JobEtax, "INV4", "380", 9990, 400m);
        // BLS: B1 was replaced by B2, whose purpose code has a Thai text.
        var b1 = Doc(Bls, BlsEtax, "B1", "380", 9999, 1000m, "PB");
        var b2 = Doc(Bls, BlsEtax, "B2", "380", 9999, 900m, "PB");
        // B2 refers to B1, carries a purpose code and is created five minutes after B1. C3 expects
        // B1's row, then B2's amounts negated as B1's cancellation, then B2.
        b2.RefDocumentNo = "B1"; b2.RefDocumentDate = Day; b2.Purpose = "TIVC01"; b2.DateCreated = At.AddMinutes(5);
        b1.BuyerTaxNo = null; // a buyer without a tax number
        db.JobTaskDetails.AddRange(inv1, inv2, cn1, bad, canceled, b1, b2);
        // CN1's SMS is sent 60 days before At. It falls outside the 30-day window of the v1 SMS
        // grid in C14, but the dashboard queries that select by document still count it (C9, C10).
        SmsDeliveryReport Sms(string no, string tel, int status, DateTime sent, string message) =>
            new() { EtaxNo = JobEtax.ToString(), DocumentNo = no, CompanyCode = Co, SmstelNo = tel, StatusId = status, DateSent = sent, Message = message };
        db.SmsdeliveryReports.AddRange(Sms("INV1", "0811111111", 9999, At, "sent"), Sms("INV2", "0822222222", 9203, At, "no such number"), Sms("CN1", "0833333333", 9999, At.AddDays(-60), "old"));
        // INV2 and CN1 share a failed status, and CN1's bounce is 60 days old. C15 therefore
        // expects only INV2 in the failed list for Day, while C10 counts both as errors.
        EmailDeliveryReport Mail(string no, string address, int status, DateTime sent, string message) =>
            new() { EtaxNo = JobEtax.ToString(), DocumentNo = no, CompanyCode = Co, EmailAddress = address, StatusId = status, DateSent = sent, Message = message };
        db.EmailDeliveryReports.AddRange(Mail("INV1", "b1@buyer.test", 9999, At, "delivered"), Mail("INV2", "b2@buyer.test", 9202, At, "mailbox full"), Mail("CN1", "b3@buyer.test", 9202, At.AddDays(-60), "old bounce"));
        // The RD rows are linked to documents by ConversationId, not etax, and are sent 30 minutes
        // after At. C12 expects this time as INV1's ProcessDate.
        db.RdDeliveryReports.AddRange(
            new RdDeliveryReport { ConversationId = "CONV1", CompanyCode = Co, StatusId = 4003, DateSent = At.AddMinutes(30) },
            new RdDeliveryReport { ConversationId = "CONV2", CompanyCode = Co, StatusId = 4001, DateSent = At.AddMinutes(30) });
        // Two rows cover the same whole month for the two companies (600 and 400), and a third
        // runs from mid-month to mid-month for Co (250). C20 selects by month and round day among
        // these.
        db.TransactionCalculateHistories.AddRange(
            new TransactionCalculateHistories { CompanyCode = Co, CustomerCode = "CUS1", DateStart = new DateTime(2024, 2, 1), DateEnd = new DateTime(2024, 2, 29), Transaction = 10, Total = 600m },
            new TransactionCalculateHistories { CompanyCode = Bls, CustomerCode = "CUS2", DateStart = new DateTime(2024, 2, 1), DateEnd = new DateTime(2024, 2, 29), Transaction = 20, Total = 400m },
            new TransactionCalculateHistories { CompanyCode = Co, CustomerCode = "CUS1", DateStart = new DateTime(2024, 2, 15), DateEnd = new DateTime(2024, 3, 14), Transaction = 5, Total = 250m });
        // A profile is active exactly when it has a domain. They are added as Co's good domain,
        // Co's bad domain and the second company's profile without a domain, and C16 relies on
        // this order when it reads the ids sorted by CompanyProfileId.
        CompanyProfile Profile(string company, Guid tenant, string domain) =>
            new() { CompanyCode = company, TenantId = tenant, CompanyName = company, CustomDomain = domain, CustomSenderName = company, IsActiveCustomDomain = domain != null };
        db.CompanyProfiles.AddRange(Profile(Co, CoGuid, "good.rpt.test"), Profile(Co, CoGuid, "bad.rpt.test"), Profile(Bls, BlsGuid, null));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The returned scope is new and belongs to the caller, which disposes it with await using.
    /// </summary>
    private async Task<AsyncServiceScope> Seeded()
    {
        await SeedAsync();
        return fixture.Scope();
    }

    // EPPlus 4.5 on .NET numbers worksheets from 0.
    private static ExcelWorksheet Sheet(Stream xlsx, int index = 0) => new ExcelPackage(xlsx).Workbook.Worksheets[index];

    /// <summary>
    /// Reads the error code of a failed response. The cast throws InvalidCastException when Data is
    /// not an error message, and that fails the test.
    /// </summary>
    private static HttpStatusCode Code(ResponseMessage response) => ((ResponseMessage.ResponseErrorMessage)response.Data).Code;

    /// <summary>
    /// Reads a property by name through reflection, for results whose Data is untyped. An unknown
    /// name makes GetProperty return null, and the call then throws.
    /// </summary>
    private static T Prop<T>(object value, string name) => (T)value.GetType().GetProperty(name).GetValue(value);

    [Fact]
    public async Task C1_sales_vat_grids_list_the_company_documents()
    {
        await using var scope = await Seeded();
        var service = Get<IReportV2Service>(scope);
        // The VAT grid lists only the three succeeded documents; INV3 and INV4 are absent.
        // BranchNo holds the last five characters of the buyer tax number.
        var tax = (MuiDataGridResponse<ReportTaxViewModel>)(await service.GetReportVatSummaries(Co, Grid)).Data;
        Assert.Equal(new[] { "CN1", "INV1", "INV2" }, tax.Result.Select(r => r.DocumentNo).OrderBy(n => n));
        Assert.Equal("00001", tax.Result[0].BranchNo);
        var daily = (MuiDataGridResponse<ReportVatSummaryV2>)(await service.GetReportDailySummaries(Co, Grid)).Data;
        // Documents of the same product and day collapse into one daily row: 3 documents, 100 +
        // 200 + 50 = 350.
        var row = Assert.Single(daily.Result);
        Assert.Equal((3, 350m, "Product One"), (row.TransactionQty, row.TotalPrice, row.ProductName));
        // The date-document grid and the daily details for Day both return four of Co's five
        // documents. EmployeeName is the display name of the user matched by ModifiedBy.
        var documents = (MuiDataGridResponse<ReportJobTaskDaily>)(await service.GetReportDateDocuments(Co, Grid)).Data;
        Assert.Equal(4, documents.Count);
        Assert.Equal("Somchai", documents.Result[0].EmployeeName);
        Assert.Equal(4, ((MuiDataGridResponse<ReportJobTaskDaily>)(await service.GetReportDailyDetails(Co, Day, Grid)).Data).Count);
        Assert.Equal(4, ((List<ReportJobTaskDaily>)(await service.GetProductDailyReportDateDocuments(Co, "P1", "T1", Ds)).Data).Count);
        // A date string that cannot be parsed returns RequestValidateFailed instead of throwing.
        Assert.Equal(HttpStatusCode.RequestValidateFailed, Code(await service.GetProductDailyReportDateDocuments(Co, "P1", "T1", "not a date")));
    }

    [Fact]
    public async Task C2_daily_and_monthly_vat_xlsx_hold_one_row_per_day_or_document()
    {
        await using var scope = await Seeded();
        var service = Get<IReportV2Service>(scope);
        var range = new ReportQueryXlsx { DateStart = Day, DateEnd = Day, ProductCode = "P1" };
        var daily = Sheet(await service.GetDailySummaryXlsL(Co, range));
        // In the daily sheet, row 2 holds product name, count and total in columns 2 to 4. Row 3
        // is empty, so there is exactly one row for the day.
        Assert.Equal(("Product One", 3, 350m), (daily.Cells[2, 2].Text, Convert.ToInt32(daily.Cells[2, 3].Value), Convert.ToDecimal(daily.Cells[2, 4].Value)));
        Assert.Null(daily.Cells[3, 1].Value);
        var tax = Sheet(await service.GetTaxSummaryXlsL(Co, range));
        Assert.Equal(new[] { "CN1", "INV1", "INV2" }, new[] { tax.Cells[2, 1].Text, tax.Cells[3, 1].Text, tax.Cells[4, 1].Text }.OrderBy(n => n));
        // With no dates and an unknown product, no data row is written.
        Assert.Null(Sheet(await service.GetTaxSummaryXlsL(Co, new ReportQueryXlsx { ProductCode = "NOPE" })).Cells[2, 1].Value);
    }

    [Fact]
    public async Task C3_sales_vat_workbook_standard_and_bls_layouts()
    {
        await using var scope = await Seeded();
        var service = Get<IReportV2Service>(scope);
        var standard = await service.GetReportAsync(Co, Day, Day);
        // The standard file name formats Day with MMMMyyyy: the full month name in the current
        // culture, then a four-digit year.
        Assert.Equal($"VAT_SALE_Report_{Day:MMMMyyyy}.xlsx", standard.FileName);
        var workbook = new ExcelPackage(standard.File).Workbook;
        // Summary: successful rows only, the credit note (81) negative: 100 + 200 - 50.
        Assert.Equal(250m, Convert.ToDecimal(workbook.Worksheets[0].Cells[2, 3].Value));
        var data = workbook.Worksheets[1];
        // Rows 2 to 5 of the second sheet hold document numbers in column 3 and notes in column
        // 11. Exactly four of these rows are filled.
        var notes = Enumerable.Range(2, 4).Select(r => (No: data.Cells[r, 3].Text, Note: data.Cells[r, 11].Text)).ToList();
        Assert.Equal(4, notes.Count(n => n.No != ""));
        Assert.Contains(notes, n => n.No == "INV4" && n.Note.StartsWith("ยกเลิกโดย"));
        Assert.Contains(notes, n => n.No == "CN1" && n.Note.Contains("เลขที่ INV1"));

        // With the BLS feature, the product and document-type filters apply, and the file name
        // ends with the product's group name.
        var bls = await service.GetReportAsync(Bls, Day, Day, new List<string> { "PB" }, new List<string> { "380" });
        Assert.Equal("VAT_SALE_INV_Report_GroupB.xlsx", bls.FileName);
        // Index 1 is the second sheet. Its data rows start at row 7, with totals in column 10.
        var sheet = Sheet(bls.File, 1);
        Assert.Equal("Daily Report", sheet.Cells[1, 1].Text);
        // B1, then its cancellation (B2's amounts negated), then B2 with its reference note.
        var rows = Enumerable.Range(7, 3).Select(r => (No: sheet.Cells[r, 3].Text, Total: Convert.ToDecimal(sheet.Cells[r, 10].Value), Note: sheet.Cells[r, 11].Text)).ToList();
        // B1's total is 1000 × 1.07 = 1070, and B2's is 900 × 1.07 = 963. The middle row is B2's
        // 963 negated and listed under B1.
        Assert.Equal(new[] { ("B1", 1070m), ("B1", -963m), ("B2", 963m) }, rows.Select(r => (r.No, r.Total)));
        Assert.Equal("ยกเลิก", rows[1].Note);
        Assert.Contains("เลขที่ B1", rows[2].Note);
        Assert.EndsWith("สาเหตุ ชื่อผิด", rows[2].Note);
        // An end later on the same day is still a single day: the sheet shows the date.
        Assert.Equal("Date", Sheet((await service.GetReportAsync(Bls, Day, Day.AddHours(23), new List<string> { "PB" })).File, 1).Cells[4, 9].Text);

        // For an unknown company the workbook is not built and File is null.
        Assert.Null((await service.GetReportAsync("UNKNOWN", Day, Day)).File);
    }

    [Fact]
    public async Task C4_refreshing_a_document_report_row_shows_its_amounts_and_skips_a_bad_etax_no()
    {
        await using var scope = await Seeded();
        var etax = Guid.NewGuid();
        var db = Get<ValdaRiaDbContext>(scope);
        // A separate company code keeps these rows out of Co's counts. X2 has another status, and
        // the filter on DocumentNo narrows the grid to X1.
        db.JobTasks.Add(new JobTask { EtaxNo = etax.ToString(), CompanyCode = "RPTX", DateCreated = At });
        db.JobTaskDetails.AddRange(Doc("RPTX", etax, "X1", "388", 9999, 10m), Doc("RPTX", etax, "X2", "388", 9990, 20m));
        await db.SaveChangesAsync();
        var service = Get<IReportV2Service>(scope);
        await service.UpdateReportDateDocumentByETaxNo("RPTX", etax.ToString());
        // An etax that is not a GUID must not throw: the test continues, and X1's row still shows
        // its price 10 as Amount.
        await service.UpdateReportDateDocumentByETaxNo("RPTX", "not-a-guid");
        var query = new MuiDataGridQueryOption { FilterModel = new() { Items = { new MuiDataGridFilterItem { Field = "DocumentNo", Operator = "equals", Value = "X1" } } } };
        var rows = (MuiDataGridResponse<ReportJobTaskDaily>)(await service.GetReportDateDocuments("RPTX", query)).Data;
        Assert.Equal(10m, Assert.Single(rows.Result).Amount);
    }

    [Fact]
    public async Task C5_v1_vat_grids_by_job_order()
    {
        await using var scope = await Seeded();
        var service = Get<IReportService>(scope);
        var summaries = await service.GetReportVatSummaries(Co, Take10);
        var summary = Assert.Single(summaries.Result);
        Assert.Equal(("JO1", 3, 350m, Day), (summary.JobOrderNo, summary.TransactionQty, summary.TotalPrice, summary.DateCycle));
        // With Take 2 and RequiresCounts, Count is the full total of 3 while the page holds 2
        // rows.
        var details = await service.GetReportVatDetails(Co, "JO1", new SyncfusionDataAdapterRequest { Take = 2, RequiresCounts = true });
        Assert.Equal((3, 2), (details.Count, details.Result.Count));
        Assert.Empty((await service.GetReportVatDetails(Co, "NOPE", new SyncfusionDataAdapterRequest { Take = 10 })).Result);
    }

    [Fact]
    public async Task C6_v1_daily_vat_report_with_its_npoi_file()
    {
        await using var scope = await Seeded();
        var service = Get<IReportService>(scope);
        var report = await service.GetReportVatSummary(Co, "JO1", includeFile: true);
        // The v1 name is Daily_Report_, then Day as yyyyMMdd, then the product and template codes.
        Assert.Equal($"Daily_Report_{Day:yyyyMMdd}_P1_T1", report.ReportFileName);
        var sheet = new XSSFWorkbook(report.ReportFile).GetSheetAt(0);
        Assert.Equal("Report Co", sheet.GetRow(1).GetCell(0).StringCellValue);
        // The NPOI sheet is zero-based: rows 5 to 7 hold the document numbers in cell 2, row 1 the
        // company name, and row 8 cell 6 the total as the text "350.00".
        var numbers = Enumerable.Range(5, 3).Select(r => sheet.GetRow(r).GetCell(2).StringCellValue).OrderBy(n => n);
        Assert.Equal(new[] { "CN1", "INV1", "INV2" }, numbers);
        Assert.Equal(("0105559999999", "00001"), (sheet.GetRow(5).GetCell(3).StringCellValue, sheet.GetRow(5).GetCell(4).StringCellValue));
        Assert.Equal("350.00", sheet.GetRow(8).GetCell(6).StringCellValue);
        // An unknown job order returns null rather than an empty report.
        Assert.Null(await service.GetReportVatSummary(Co, "NOPE", includeFile: true));
    }

    [Fact]
    public async Task Rules_v1_daily_report_name_keeps_only_the_file_part_and_expires_after_the_display_days()
    {
        await using var scope = await Seeded();
        var db = Get<ValdaRiaDbContext>(scope);
        (await db.Products.SingleAsync(p => p.ProductCode == "PB")).ReportNameFormat = "{{CompanyName}}/{{Type}}_{{Date}}_{{TemplateNo}}";
        await db.SaveChangesAsync();
        var service = Get<IReportService>(scope);
        var named = await service.GetReportVatSummary(Bls, "JB1", includeFile: true);
        Assert.Equal(($"Daily_{Day:yyyyMMdd}_T1", 2), (named.ReportFileName, named.TransactionQty));
        // Without includeFile the summary is returned with no file.
        Assert.Null((await service.GetReportVatSummary(Bls, "JB1")).ReportFile);
        var company = await db.Companies.SingleAsync(c => c.CompanyCode == Bls);
        // The seeded job is two days old, so a one-day display window hides it and the call
        // returns null. The value is set back to 30 because the database is shared with the other
        // tests.
        company.DayOfRecordDisplay = 1;
        await db.SaveChangesAsync();
        Assert.Null(await service.GetReportVatSummary(Bls, "JB1"));
        company.DayOfRecordDisplay = 30;
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task C7_transactions_per_document_type()
    {
        await using var scope = await Seeded();
        // Series are keyed by document type. Type 380 has one point whose AxisX is Day's day of
        // the month and whose AxisY is "2" (INV1 and INV2); type 81 has "1" for CN1.
        var reports = Get<IReportService>(scope).GetTransferReports(Co, 1, Day, Day, "P1").ToDictionary(r => r.Code);
        Assert.Equal((Day.Day.ToString(), "2"), (Assert.Single(reports["380"].Items).AxisX, reports["380"].Items[0].AxisY));
        Assert.Equal("1", Assert.Single(reports["81"].Items).AxisY);
        // An unknown product leaves every series empty rather than dropping it.
        Assert.All(Get<IReportService>(scope).GetTransferReports(Co, 1, Day, Day, "NOPE"), r => Assert.Empty(r.Items));
    }

    [Fact]
    public async Task C8_job_counts_per_day_and_by_summary_type()
    {
        await using var scope = await Seeded();
        var service = Get<IReportService>(scope);
        var counts = (MuiDataGridResponse<JobTaskDetailCountReport>)(await service.GetReportJobTaskDetailCount(Co, Grid)).Data;
        var day = Assert.Single(counts.Result);
        // One row for the day with 5 documents: 3 succeeded, 1 failed and 1 canceled.
        Assert.Equal((5, 3, 1, 1, "Product One"), (day.TotalCount, day.SuccessCount, day.FailCount, day.CancelCount, day.ProductName));
        var summary = service.JobSummaryByType(Co, JobSummaryType.ByDay, Day, null, null);
        Assert.Equal((2, 2, 50d), (summary.TotalAmount, summary.TotalByTime, summary.Percentage));
        // The Type values differ between ByDay (1, 4, 5) and ByMonth (1, 2, 3), so the shape of
        // Amounts depends on the summary type.
        Assert.Equal(new[] { (1, 0), (4, 1), (5, 1) }, summary.Amounts.Select(a => (a.Type, a.Value)));
        var month = service.JobSummaryByType(Co, JobSummaryType.ByMonth, Day, Day, "NOPE");
        Assert.Equal((0, 0d), (month.TotalAmount, month.Percentage));
        Assert.Equal(new[] { 1, 2, 3 }, month.Amounts.Select(a => a.Type));
    }

    [Fact]
    public async Task C9_dashboard_v1_email_sms_metric_transactions_and_rd_transfer()
    {
        await using var scope = await Seeded();
        var service = Get<IDashboardService>(scope);
        var email = await service.GetEmailCountAsync(Co, Ds, Ds, "DateCreated", Ct);
        // Selecting by DateCreated, INV1 counts as succeeded and INV2 as failed. CN1's older
        // bounce is not counted, although CN1 is in the range.
        Assert.Equal((1, 1), (email.Success, email.Failed));
        // SMS sends of the documents dated in the range, CN1's old one too.
        var sms = await service.GetSmsCountAsync(Co, Ds, Ds, "DateDocument", Ct);
        Assert.Equal((2, 1), (sms.Success, sms.Failed));
        var metric = await service.GetMetricAsync(Co, Ds, Ds, "DateCreated", Ct);
        // TotalPrice is 100 + 200 + 50 = 350 over the three succeeded documents.
        Assert.Equal((3, 1, 350m), (metric.TotalDocument, metric.TotalCustomer, metric.TotalPrice));
        var months = await service.GetTransactionAsync(Co, Day.Year, "380,81", "DateDocument", Ct);
        // Each type maps to twelve monthly counts indexed by month minus one. A T01 key is present
        // and all zero although it was not requested.
        Assert.Equal((2, 1, 0), (months["380"][Day.Month - 1], months["81"][Day.Month - 1], months["T01"].Sum()));
        var rd = await service.GetTransferRdAsync(Co, Ds, Ds, "DateCreated", Ct);
        Assert.Equal((1, 1, 1, 1), (rd.Success, rd.Failed, rd.Pending, rd.Scheduled));
        // A start that is not a yyyy-MM-dd date returns null.
        Assert.Null(await service.GetMetricAsync(Co, "yesterday", Ds, "DateCreated", Ct));
    }

    [Fact]
    public async Task C10_dashboard_v2_counts_documents_sms_email_and_rd_status()
    {
        await using var scope = await Seeded();
        var service = Get<IDashboardV2Service>(scope);
        var documents = await service.GetDocumentCount(Co, Ds, Ds, Ct);
        // Same 5/3/1/1 split as C8, here over the Ds range as text dates.
        Assert.Equal((5, 3, 1, 1), (documents.Total, documents.Success, documents.Failed, documents.Cancel));
        // Documents created in the range with their latest send, whenever it was (CN1's is old).
        var sms = await service.GetSmsCount(Co, Ds, Ds, Ct);
        // Total 3 with 2 succeeded and 1 error. CN1's old send still counts because it is CN1's
        // latest.
        Assert.Equal((3, 2, 0, 1), (sms.Total, sms.Success, sms.Queuing, sms.Error));
        // A queued SMS is counted as queuing, not as an error.
        var db = Get<ValdaRiaDbContext>(scope);
        var etax = Guid.NewGuid();
        // A separate company keeps the queued row out of Co's counts. Status 2003 is expected to
        // be counted as queuing.
        db.JobTasks.Add(new JobTask { EtaxNo = etax.ToString(), CompanyCode = "RPTQ", DateCreated = At });
        db.JobTaskDetails.Add(Doc("RPTQ", etax, "Q1", "380", 9999, 10m));
        db.SmsdeliveryReports.Add(new SmsDeliveryReport { EtaxNo = etax.ToString(), DocumentNo = "Q1", CompanyCode = "RPTQ", StatusId = 2003, DateSent = At });
        await db.SaveChangesAsync();
        var queued = await service.GetSmsCount("RPTQ", Ds, Ds, Ct);
        Assert.Equal((1, 1, 0), (queued.Total, queued.Queuing, queued.Error));
        var email = await service.GetEmailCount(Co, Ds, Ds, Ct);
        // 3 sends: INV1 succeeded, and INV2 and CN1 are errors.
        Assert.Equal((3, 1, 2), (email.Total, email.Success, email.Error));
        var rd = await service.GetRdStatusCount(Co, Ds, Ds, Ct);
        Assert.Equal((1, 1, 1), (rd.Success, rd.Pending, rd.Scheduled));
        // An empty start date returns null.
        Assert.Null(await service.GetDocumentCount(Co, "", Ds, Ct));
    }

    [Fact]
    public async Task C11_failed_documents_and_company_details()
    {
        await using var scope = await Seeded();
        var service = Get<IDashboardV2Service>(scope);
        // Only INV3 is failed, and its ErrorMessage is returned with it.
        var failed = Assert.Single(await service.GetCreateDocumentError(Co, Ds, Ds, Ct));
        Assert.Equal(("INV3", "Buyer tax id is invalid"), (failed.DocumentNo, failed.ErrorMessage));
        var companies = await service.GetCompanyDetailsAsync(Ct);
        // Both seeded companies are listed, ordered here by code. Only Co has a client id.
        Assert.Equal(new int?[] { ClientId, null }, companies.OrderBy(c => c.CompanyCode).Select(c => c.RefClientId));
        // A date string that cannot be parsed returns null.
        Assert.Null(await service.GetCreateDocumentError(Co, Ds, "31-31-2024", Ct));
    }

    [Fact]
    public async Task C12_transfer_report_grids_v1_and_v2()
    {
        await using var scope = await Seeded();
        var v1 = Get<ITransferService>(scope);
        // Count is the full total of 2 (INV1 and INV2, the two with RD rows) while the one-row
        // page holds 1.
        var paged = await v1.GetTransferReports(Co, new PagingViewModel { Page = 1, PageSize = 1 });
        Assert.Equal((2, 1), (paged.Count, paged.Result.Count));
        var adapter = await v1.GetTransferReports(Co, Take10);
        Assert.Equal(new[] { "INV1", "INV2" }, adapter.Result.Select(r => r.DocumentNo).OrderBy(n => n));
        var v2 = Get<ITransferV2Service>(scope);
        Assert.Equal(2, (await v2.GetTransferReports(Co, Grid)).Count);
        var inv1 = (await v2.GetTransferReportsV2(Co, Grid)).Result.Single(r => r.DocumentNo == "INV1");
        // INV1's v2 row carries the RD status as a string, the data file name of the JO1 job and
        // the DateSent of the RD row.
        Assert.Equal(("4003", "jobs.csv", At.AddMinutes(30)), (inv1.RDStatus, inv1.DataFileName, inv1.ProcessDate));
        // An unknown company gives an empty result, not null.
        Assert.Empty((await v2.GetTransferReportsV2("UNKNOWN", Grid)).Result);
    }

    [Fact]
    public async Task C13_transfer_xlsx_names_the_document_type_and_rd_status()
    {
        await using var scope = await Seeded();
        var sheet = Sheet(await Get<ITransferV2Service>(scope).GetEmailSummaryXlsL(Co, new ReportQueryXlsx { DateStart = Day, DateEnd = Day }));
        // Rows 2 and 3 are keyed by document number in column 5, with the type name in column 4
        // and the RD status name in column 12. Row 4 is empty, so exactly two rows are written.
        var rows = Enumerable.Range(2, 2).ToDictionary(r => sheet.Cells[r, 5].Text, r => (Type: sheet.Cells[r, 4].Text, Rd: sheet.Cells[r, 12].Text));
        Assert.Equal(("ใบแจ้งหนี้", "RD Accepted"), rows["INV1"]);
        Assert.Equal("Waiting for RD", rows["INV2"].Rd);
        Assert.Null(sheet.Cells[4, 5].Value);
    }

    [Fact]
    public async Task C14_sms_delivery_reports_grid_window_and_xlsx()
    {
        await using var scope = await Seeded();
        var v1 = await Get<ISmsDeliveryReportService>(scope).GetSmsReportSummary(Co, Take10);
        // The v1 grid only shows sends from the last 30 days.
        Assert.Equal(new[] { "INV1", "INV2" }, v1.Result.Select(r => r.DocumentNo).OrderBy(n => n)); // CN1's send is older than 30 days
        var v2 = Get<ISmsDeliveryReportV2Service>(scope);
        var grid = (MuiDataGridResponse<SmsDeliveryReportSummary>)(await v2.GetSmsReportSummary(Co, Grid)).Data;
        // The v2 grid has no such window and counts all three SMS rows. INV2's failed send is in
        // StatusGroup 2.
        Assert.Equal(3, grid.Count);
        Assert.Equal(2, grid.Result.Single(r => r.DocumentNo == "INV2").StatusGroup);
        var sheet = Sheet(await v2.GetSmsSummaryXlsL(Co, new ReportQueryXlsx { DateStart = Day, DateEnd = Day }));
        // In the SMS sheet, rows 2 and 3 are keyed by document number in column 3, with the type
        // name in column 4 and the status text in column 7.
        var rows = Enumerable.Range(2, 2).ToDictionary(r => sheet.Cells[r, 3].Text, r => (Type: sheet.Cells[r, 4].Text, Status: sheet.Cells[r, 7].Text));
        Assert.Equal(("ใบแจ้งหนี้", "Success"), rows["INV1"]);
        Assert.Equal("Failed", rows["INV2"].Status);
        Assert.Null(sheet.Cells[4, 3].Value);
    }

    [Fact]
    public async Task C15_email_delivery_reports_grid_by_company_and_xlsx()
    {
        await using var scope = await Seeded();
        var v1 = await Get<IEmailDeliveryReportService>(scope).GetEmailReportSummary(Co, Take10);
        Assert.Equal(new[] { "INV1", "INV2" }, v1.Result.Select(r => r.DocumentNo).OrderBy(n => n));
        var v2 = Get<IEmailDeliveryReportV2Service>(scope);
        var grid = (MuiDataGridResponse<EmailDeliveryReportSummary>)(await v2.GetEmailReportSummary(Co, Grid)).Data;
        Assert.Equal(3, grid.Count);
        // Failed emails for Day only: INV2, with its bounce message and the buyer name taken from
        // its document.
        var failed = (List<EmailDeliveryReportViewModel>)(await v2.GetEmailReportSummaryByCompanyCode(Co, Day, Ct)).Data;
        Assert.Equal(("INV2", "mailbox full", "Buyer INV2"), (Assert.Single(failed).DocumentNo, failed[0].Message, failed[0].BuyerName));
        // Search matches part of the email address, leaving one row.
        var sheet = Sheet(await v2.GetEmailSummaryXlsL(Co, new ReportQueryXlsx { Search = "b2@" }));
        Assert.Equal(("INV2", "b2@buyer.test", "Failed", "mailbox full"), (sheet.Cells[2, 3].Text, sheet.Cells[2, 5].Text, sheet.Cells[2, 7].Text, sheet.Cells[2, 8].Text));
        Assert.Null(sheet.Cells[3, 3].Value);
    }

    /// <summary>
    /// Gives the scope a signed-in user with sub "u1", Co's seeded user. A non-empty authentication
    /// type makes the identity authenticated.
    /// </summary>
    private void SignIn(AsyncServiceScope scope) =>
        Get<IHttpContextAccessor>(scope).HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", "u1") }, "test")) };

    // dnsmasq on a free port of 127.0.0.1 answering for good.rpt.test with every record the check
    // asks for, and for bad.rpt.test with an A record and a TXT record of another site only.
    private static Process StartDns(int port)
    {
        // Output is redirected so that stderr can be read when the process exits early.
        var info = new ProcessStartInfo("/usr/sbin/dnsmasq") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[]
        {
            "--keep-in-foreground", "--no-resolv", "--no-hosts", "--conf-file=/dev/null", "--pid-file=", $"--port={port}",
            "--listen-address=127.0.0.1", "--bind-interfaces",
            "--host-record=good.rpt.test,127.0.0.1", "--host-record=bad.rpt.test,127.0.0.1",
            $"--txt-record=good.rpt.test,mailhost-website-id={CoGuid}", "--txt-record=bad.rpt.test,mailhost-website-id=someone-else",
            "--txt-record=good.rpt.test,v=spf1 include:other.example include:_spf.mailhost.example ~all",
            "--mx-host=good.rpt.test,inbound.mailhost.example,10",
            "--host-record=_dmarc.mailhost.example,127.0.0.2", "--cname=_dmarc.good.rpt.test,_dmarc.mailhost.example",
            "--host-record=mailhost._domainkey.mailhost.example,127.0.0.2", "--cname=mailhost._domainkey.good.rpt.test,mailhost._domainkey.mailhost.example",
            "--host-record=links._custom.mailhost.example,127.0.0.2", "--cname=links.good.rpt.test,links._custom.mailhost.example",
        })
        {
            // ArgumentList passes each argument on its own, so none needs quoting.
            info.ArgumentList.Add(arg);
        }
        var process = Process.Start(info);
        // Gives dnsmasq half a second to bind or fail. If it has already exited, its stderr
        // becomes the assertion message.
        Thread.Sleep(500);
        Assert.False(process.HasExited, process.HasExited ? process.StandardError.ReadToEnd() : "");
        return process;
    }

    private static int FreeUdpPort()
    {
        // Binding port 0 on loopback lets the OS choose a free port. The socket is disposed on
        // return, so dnsmasq can bind the same port.
        using var socket = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)socket.Client.LocalEndPoint).Port;
    }

    [Fact]
    public async Task C16_custom_sender_domain_dns_check_enable_and_scheduled_recheck()
    {
        await SeedAsync();
        await using var seeded = fixture.Scope();
        var ids = await Get<ValdaRiaDbContext>(seeded).CompanyProfiles.OrderBy(p => p.CompanyProfileId).Select(p => p.CompanyProfileId).ToListAsync();
        // In insertion order: Co's good domain, Co's bad domain, and the second company's profile.
        var (good, bad, foreign) = (ids[0], ids[1], ids[2]);
        var port = FreeUdpPort();
        // using disposes the Process object; the finally block kills dnsmasq itself.
        using var dns = StartDns(port);
        try
        {
            // The program composed as the start does, its DNS setting pointing at this dnsmasq.
            var configuration = new ConfigurationBuilder().AddConfiguration(fixture.Configuration)
                .AddInMemoryCollection(new Dictionary<string, string> { ["MailNotificationConfiguration:DnsServerPort"] = port.ToString() }).Build();
            var services = new ServiceCollection();
            ValdaRiaComposition.ConfigureServices(services, configuration);
            await using var provider = services.BuildServiceProvider();
            await using var scope = provider.CreateAsyncScope();
            // The user must be set before the service calls that check whose profile is being
            // read.
            SignIn(scope);
            var service = Get<IEmailDeliveryReportV2Service>(scope);

            // Looked up by company code and domain, the good domain verifies. Record No 4 carries
            // the SPF value that dnsmasq serves.
            var byCompany = (DnsCustomRecordModel)(await service.GetDnsCustomRecordsAsync(Co, "good.rpt.test")).Data;
            Assert.True(byCompany.IsVerified);
            Assert.Contains("include:_spf.mailhost.example", byCompany.DnsRecordReaders.Single(r => r.No == 4).Value);
            Assert.Equal(HttpStatusCode.CompanyNotFound, Code(await service.GetDnsCustomRecordsAsync("UNKNOWN", "good.rpt.test")));

            // Looked up by profile id, the bad domain fails. Record No 3 reads "No records found",
            // and record No 2 shows the other site's id as unverified.
            var badModel = (DnsCustomRecordModel)(await service.GetDnsCustomRecordsAsync(bad)).Data;
            Assert.False(badModel.IsVerified);
            Assert.Equal("No records found", badModel.DnsRecordReaders.Single(r => r.No == 3).Value);
            var site = badModel.DnsRecordReaders.Single(r => r.No == 2);
            Assert.Equal((false, "mailhost-website-id=someone-else"), (site.IsVerified, site.Value));
            // The third profile belongs to the second company, not to the signed-in user's
            // company, so the call is refused.
            Assert.Equal(HttpStatusCode.AccessDenied, Code(await service.GetDnsCustomRecordsAsync(foreign, "good.rpt.test")));

            Assert.True(((DnsCustomRecordModel)(await service.ManageDnsCustomRecordsAsync(good, "good.rpt.test")).Data).IsVerified);
            Assert.Contains("good.rpt.test", StandInServer.State.RabbitMail.Domains);

            // The scheduled recheck keeps the good domain active and turns the bad one off,
            // stamping ModifiedBy with a system name.
            await service.CheckDnsCustomRecordsAsync();
            var db = Get<ValdaRiaDbContext>(scope);
            // AsNoTracking reads the saved values instead of entities that this context may
            // already track.
            var profiles = await db.CompanyProfiles.AsNoTracking().Where(p => p.CompanyProfileId == good || p.CompanyProfileId == bad).ToDictionaryAsync(p => p.CompanyProfileId);
            Assert.True(profiles[good].IsActiveCustomDomain);
            Assert.False(profiles[bad].IsActiveCustomDomain);
            Assert.Equal("mailhost system", profiles[bad].ModifiedBy);
        }
        finally
        {
            dns.Kill();
        }
    }

    [Fact]
    public async Task C17_custom_email_settings_are_saved_and_read_back()
    {
        await using var scope = await Seeded();
        // The second company's profile is found by its tenant id.
        var profileId = await Get<ValdaRiaDbContext>(scope).CompanyProfiles.Where(p => p.TenantId == BlsGuid).Select(p => p.CompanyProfileId).SingleAsync();
        var service = Get<IEmailDeliveryReportV2Service>(scope);
        var model = new CreateCustomEmailModel { CompanyProfileId = profileId, CustomDomain = "mail.bls.test", CustomSenderName = "Bls Billing", CustomName = "billing", ReplyEmail = "reply@bls.test" };
        var saved = await service.CreateCustomEmail(model, Bls);
        // A successful save returns the Successfully code with Data true. The setting then reads
        // back with the same domain, sender name and reply address.
        Assert.Equal((HttpStatusCode.Successfully, (object)true), (saved.status.Code, saved.Data));
        var setting = (CreateCustomEmailModel)(await service.GetSettingByCompanyCode(Bls)).Data;
        Assert.Equal(("mail.bls.test", "Bls Billing", "reply@bls.test"), (setting.CustomDomain, setting.CustomSenderName, setting.ReplyEmail));
        // An unknown company code is rejected with CompanyNotFound.
        Assert.Equal(HttpStatusCode.CompanyNotFound, Code(await service.CreateCustomEmail(model, "UNKNOWN")));
    }

    [Fact]
    public async Task C18_failed_delivery_alert_mail_goes_to_each_alert_address()
    {
        await using var scope = await Seeded();
        var service = Get<IEmailDeliveryReportV2Service>(scope);
        var mail = StandInServer.State.RabbitMail;
        var before = mail.Mails.Count;
        var failed = new List<EmailDeliveryReportViewModel>
        {
            new() { DocumentNo = "INV2", BuyerName = "Buyer INV2", EmailAddress = "b2@buyer.test", DateSent = At, Message = "mailbox full" },
            new() { DocumentNo = "CN1", BuyerName = "Buyer CN1", EmailAddress = "b3@buyer.test", DateSent = At, Message = "unknown user" },
        };
        // Two failed rows produce one mail for each of the two alert addresses, each with the
        // expected subject and template id.
        Assert.Equal(true, (await service.SendMailToCustomer(failed, Co, null, Ct)).Data);
        var mails = mail.Mails.Skip(before).ToList();
        Assert.Equal(new[] { "alert1@rc.test", "alert2@rc.test" }, mails.SelectMany(m => m.To).OrderBy(a => a));
        Assert.All(mails, m => Assert.Equal(("Failed Document Delivery Status", 113), (m.Subject, m.TemplateId.Value)));
        // An empty list still returns true but sends nothing, so the total grows by 2 only.
        Assert.Equal(true, (await service.SendMailToCustomer(new List<EmailDeliveryReportViewModel>(), Co, null, Ct)).Data);
        Assert.Equal(before + 2, mail.Mails.Count);
    }

    [Fact]
    public async Task C19_transaction_counts_v1_and_v2()
    {
        await using var scope = await Seeded();
        var v1 = Get<ITransactionService>(scope);
        var byClient = (TransactionReportResponseModel)(await v1.GetTransactionReportAsync(new TransactionReportRequestModel { ClientId = ClientId, StartDate = Day, EndDate = Day })).Data;
        // For the client over Day the test expects 4 jobs and 3 each of SMS and email, CN1's old
        // sends included.
        Assert.Equal((4, 3, 3), (byClient.JobQty, byClient.SmsQty, byClient.EmailQty));
        var byCompany = (TransactionReportResponseModel)(await v1.GetTransactionByCompanyCodeAsync(Bls)).Data;
        // The second company gets 2 jobs and no SMS, since none was seeded for it.
        Assert.Equal((2, 0), (byCompany.JobQty, byCompany.SmsQty));
        var v2 = Get<ITransactionV2Service>(scope);
        var sms = await v2.GetDocumentBySmsCount(Co, Grid, Ct);
        Assert.Equal((3, 2, 1), (sms.Total, sms.Success, sms.Error));
        var email = await v2.GetDocumentByEmailCount(Co, Grid, Ct);
        // Counted by document, email gives 2 rows (1 succeeded, 1 error), unlike the 3 sends of
        // the dashboard count.
        Assert.Equal((2, 1, 1), (email.Total, email.Success, email.Error));
        var rd = await v2.GetDocumentByRdStatusCount(Co, Grid, Ct);
        Assert.Equal((3, 1, 1, 1), (rd.Total, rd.Success, rd.Pending, rd.Scheduled));
        Assert.Equal(4, await v2.GetTransactionCountByCompany(Co, Ds, Ds, Ct));
        // A start after Day with an empty end finds nothing.
        Assert.Equal(0, await v2.GetTransactionCountByCompany(Co, Day.AddDays(1).ToString("yyyy-MM-dd"), "", Ct));
    }

    [Fact]
    public async Task C20_billing_period_summary_with_vat_and_discount()
    {
        await using var scope = await Seeded();
        var service = Get<ITransactionCalculateHistoryService>(scope);
        var month = (await service.GetTransactionHistoriesByRequestAsync(new TransactionHistoryRequest { Year = 2024, Month = 2, RoundDay = 1 })).Data;
        Assert.Equal(2, Prop<List<TransactionHistoryResponse>>(month, "Items").Count);
        // With round day 1 both whole-month rows match: Sum 600 + 400 = 1000, Vat 7% = 70, Summary
        // 1070. The Discount of 642 is expected as is.
        Assert.Equal((1000m, 70m, 1070m, 642m), (Prop<decimal>(month, "Sum"), Prop<decimal>(month, "Vat"), Prop<decimal>(month, "Summary"), Prop<decimal>(month, "Discount")));
        // Round day 15 of the following month matches only the mid-month row of 250.
        var round = (await service.GetTransactionHistoriesByRequestAsync(new TransactionHistoryRequest { Year = 2024, Month = 3, RoundDay = 15 })).Data;
        var item = Assert.Single(Prop<List<TransactionHistoryResponse>>(round, "Items"));
        Assert.Equal(("CUS1", 250m), (item.CustomerNumber, item.Total));
        // A round day of 31 is expected to throw ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.GetTransactionHistoriesByRequestAsync(new TransactionHistoryRequest { Year = 2024, Month = 3, RoundDay = 31 }));
    }

    [Fact]
    public async Task C21_back_office_transaction_list_pages_with_rd_status_names()
    {
        await using var scope = await Seeded();
        var service = Get<IBofTransactionV2Service>(scope);
        var page = await service.GetAllTransaction(Co, Ds, Ds, 0, 2, Ct);
        // TotalRowCount is 3 while page 0 with size 2 holds 2 rows.
        Assert.Equal((3, 2), (page.TotalRowCount, page.Result.Count));
        var all = await service.GetAllTransaction(Co, Ds, Ds, 0, 10, Ct);
        // CN1 has no RD status set and is named "Schedule Send".
        Assert.Equal(("RD Accepted", "Waiting for RD", "Schedule Send"),
            (all.Result.Single(r => r.DocumentNo == "INV1").RdStatusName, all.Result.Single(r => r.DocumentNo == "INV2").RdStatusName, all.Result.Single(r => r.DocumentNo == "CN1").RdStatusName));
        // A start of 0001-01-01 returns null.
        Assert.Null(await service.GetAllTransaction(Co, "0001-01-01", Ds, 0, 10, Ct));
    }
}
