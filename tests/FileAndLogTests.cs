using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using valdaRia.Core.Application.Services;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Stubs.Services.StandIn;
using Xunit;

namespace valdaRia.Tests;

public class FileAndLogTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    private const string CompanyCode = "FL0001";
    /// <summary>
    /// Besides the company rows, this is also a segment of the storage path that B28 expects the
    /// history download to read from.
    /// </summary>
    private const string TaxId = "0105551234567";
    /// <summary>
    /// Static so every test instance in the process shares one value, since xUnit builds a fresh
    /// class instance for each test.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();
    /// <summary>
    /// Seed assigns this on every call, outside the existence check, because each test runs on a
    /// new instance while the company row may already exist.
    /// </summary>
    private string inputPath;

    // The company (with its input folder), its user and two seller profiles, once per class.
    private async Task Seed(AsyncServiceScope scope)
    {
        var db = scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>();
        inputPath = Path.Combine(Path.GetTempPath(), fixture.Name, "input");
        // Keyed on the company code, so later calls find the row and skip every insert, including
        // creating the folder, which the first call already made.
        if (!await db.Set<Company>().AnyAsync(c => c.CompanyCode == CompanyCode))
        {
            Directory.CreateDirectory(inputPath);
            db.Add(new Company { CompanyCode = CompanyCode, CompanyName = "Acme", CompanySymbol = "AC", TaxId = TaxId, GuId = Tenant, InputPath = inputPath, IsActive = true });
            db.Add(new User { UserId = "u-fl", CompanyCode = CompanyCode, DisplayName = "Ann" });
            // The shipped row names the stand-in server's default port; this one listens on a free port.
            (await db.Configurations.FindAsync((int)ConfigType.BackgroundServiceApiEndPoint)).Value = fixture.Server.BackgroundJobsEndpoint;
            // Both seller profiles share the company's tenant Guid; their branch numbers 00000 and
            // 00012 decide the names B27 expects in the seller sheet.
            db.Add(new CompanyProfile { CompanyCode = CompanyCode + "0001", TenantId = Tenant, CompanyName = "Acme", TaxId = TaxId, BranchNo = "00000", IsActive = true });
            db.Add(new CompanyProfile { CompanyCode = CompanyCode + "0002", TenantId = Tenant, CompanyName = "Acme", TaxId = TaxId, BranchNo = "00012", IsActive = true });
            await db.SaveChangesAsync();
        }
    }

    // Synchronous, so the HttpContext (an AsyncLocal) stays set in the calling test.
    private static IServiceProvider SignIn(AsyncServiceScope scope)
    {
        // The subject claim names the seeded user u-fl.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", "u-fl") }, "test"))
        };
        return scope.ServiceProvider;
    }

    private static IFormFile Csv(string name, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The length is the UTF-8 byte count rather than the string length, so non-ASCII text is
        // still read in full; the form field name is files.
        return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "files", name);
    }

    [Fact]
    public async Task B25_delivery_service_is_joined_and_its_result_set_is_keyless()
    {
        await using var scope = fixture.Scope();
        Assert.IsType<DeliveryService>(scope.ServiceProvider.GetRequiredService<IDeliveryService>());
        var db = scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>();
        // Checks that JobTaskDetailForRdDelivery is mapped with no primary key.
        Assert.Null(db.Model.FindEntityType(typeof(JobTaskDetailForRdDelivery)).FindPrimaryKey());
    }

    [Fact]
    public async Task B26_job_csv_files_are_saved_to_the_input_folder_and_the_first_matching_job_is_triggered()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var sp = SignIn(scope);
        var db = sp.GetRequiredService<ValdaRiaDbContext>();
        db.AddRange(
            new Product { ProductCode = "P1", TemplateNo = "1", CompanyCode = CompanyCode, WorkingFlag = (int)Workings.Pdf, IsActive = true },
            new Product { ProductCode = "P2", TemplateNo = "2", CompanyCode = CompanyCode, WorkingFlag = (int)Workings.DownloadPhase2, IsActive = true },
            new Product { ProductCode = "P3", TemplateNo = "3", CompanyCode = CompanyCode, WorkingFlag = (int)(Workings.DAEXPORT | Workings.SYSTEMPRE), IsActive = true });
        await db.SaveChangesAsync();
        var before = StandInServer.State.BackgroundJobs.Triggers.Count;

        // The second name carries a parent-directory prefix; the assertions below expect it stored
        // as plain b.csv inside the input folder.
        var result = await sp.GetRequiredService<IFileUploadService>()
            .UploadJobFiles(new List<IFormFile> { Csv("a.csv", "DocumentNo\nINV1\n"), Csv("../b.csv", "DocumentNo\nINV2\n") }, CompanyCode);

        Assert.Equal(true, result.Data);
        Assert.Equal("DocumentNo\nINV1\n", File.ReadAllText(Path.Combine(inputPath, "a.csv")));
        Assert.True(File.Exists(Path.Combine(inputPath, "b.csv")));
        var triggers = StandInServer.State.BackgroundJobs.Triggers.Skip(before).Select(t => t.JobId).ToList();
        // Of the three products only P2 yields a trigger, once for the whole upload; the id joins
        // the job kind Input, the symbol AC, the product code P2 and T plus template number 2.
        Assert.Equal(new[] { "Input-AC-P2-T2" }, triggers);
    }

    [Fact]
    public async Task B26_an_upload_with_a_non_csv_file_or_no_input_folder_writes_nothing()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var sp = SignIn(scope);
        var upload = sp.GetRequiredService<IFileUploadService>();

        // The upper-case .CSV name makes the batch unsupported, and c.csv, though valid, is not on
        // disk afterwards, so the whole batch is rejected before any file is written.
        var wrongType = await upload.UploadJobFiles(new List<IFormFile> { Csv("c.csv", "x"), Csv("d.CSV", "x") }, CompanyCode);
        Assert.Equal(HttpStatusCode.UploadedFileNotSupport, wrongType.status.Code);
        Assert.False(File.Exists(Path.Combine(inputPath, "c.csv")));

        var db = sp.GetRequiredService<ValdaRiaDbContext>();
        // Its input path names a subfolder that was never created.
        db.Add(new Company { CompanyCode = "FL0002", CompanyName = "NoFolder", InputPath = Path.Combine(inputPath, "missing") });
        await db.SaveChangesAsync();
        var noFolder = await upload.UploadJobFiles(new List<IFormFile> { Csv("e.csv", "x") }, "FL0002");
        Assert.Equal(HttpStatusCode.UploadDirectoryNotFound, noFolder.status.Code);

        // A pre-process product takes the PreProcess job; a company without a symbol triggers none.
        db.AddRange(
            new Company { CompanyCode = "FL0003", CompanySymbol = "ZZ", InputPath = inputPath },
            new Company { CompanyCode = "FL0004", InputPath = inputPath },
            new Product { ProductCode = "P4", TemplateNo = "4", CompanyCode = "FL0003", WorkingFlag = (int)(Workings.DAEXPORT | Workings.SYSTEMPRE), IsActive = true },
            new Product { ProductCode = "P5", TemplateNo = "5", CompanyCode = "FL0004", WorkingFlag = (int)Workings.DAEXPORT, IsActive = true });
        await db.SaveChangesAsync();
        // Counted again here so that only triggers from the two uploads below are compared.
        var before = StandInServer.State.BackgroundJobs.Triggers.Count;
        Assert.Equal(true, (await upload.UploadJobFiles(new List<IFormFile> { Csv("f.csv", "x") }, "FL0003")).Data);
        // FL0004 has no symbol, yet the upload still reports success; it simply adds no trigger.
        Assert.Equal(true, (await upload.UploadJobFiles(new List<IFormFile> { Csv("g.csv", "x") }, "FL0004")).Data);
        Assert.Equal(new[] { "PreProcess-ZZ-P4-T4" }, StandInServer.State.BackgroundJobs.Triggers.Skip(before).Select(t => t.JobId));
    }

    [Fact]
    public async Task B27_import_template_as_csv_and_as_xlsx_with_the_callers_seller_names()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var download = SignIn(scope).GetRequiredService<IFileDownloadService>();

        var csv = (TemplateFileAttachment)(await download.GetTemplateFile("csv")).Data;
        Assert.Equal("jobTemplateV1.csv", csv.Filename);
        // Only the start of the header row is checked.
        Assert.StartsWith("DocumentType,DocumentNo", Encoding.UTF8.GetString(csv.BinaryFile));

        var xlsx = (TemplateFileAttachment)(await download.GetTemplateFile("xlsx")).Data;
        Assert.Equal(".xlsx", xlsx.Extension);
        using var excel = new ExcelPackage(new MemoryStream(xlsx.BinaryFile));
        var sellers = excel.Workbook.Worksheets["sellerName"];
        // The profile with branch 00000 shows the bare company name, while branch 00012 gets its
        // branch number appended after a dash.
        Assert.Equal("Acme", sellers.Cells[1, 1].Text);
        Assert.Equal("Acme-00012", sellers.Cells[2, 1].Text);
        // No worksheet is expected to carry data validation rules.
        Assert.All(excel.Workbook.Worksheets, ws => Assert.Equal(0, ws.DataValidations.Count));

        // Any other extension reads the workbook but is answered "not found".
        Assert.Equal(HttpStatusCode.TemplateFileNotFound, (await download.GetTemplateFile("pdf")).status.Code);
    }

    [Fact]
    public async Task B28_excel_import_history_is_listed_by_company_and_name_and_its_file_downloaded()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var sp = SignIn(scope);
        var db = sp.GetRequiredService<ValdaRiaDbContext>();
        var stored = Guid.NewGuid();
        db.AddRange(
            new FileImportHistory { CompanyCode = CompanyCode, InputFileName = "jan.xlsx", FileExtension = ".xlsx", R2FileName = stored.ToString(), DateCreated = DateTime.Now.AddDays(-1) },
            new FileImportHistory { CompanyCode = CompanyCode, InputFileName = "feb.xlsx", FileExtension = ".xlsx", R2FileName = Guid.NewGuid().ToString(), DateCreated = DateTime.Now },
            new FileImportHistory { CompanyCode = CompanyCode, InputFileName = "feb.csv", FileExtension = ".csv", R2FileName = Guid.NewGuid().ToString(), DateCreated = DateTime.Now },
            new FileImportHistory { CompanyCode = "OTHER", InputFileName = "jan.xlsx", FileExtension = ".xlsx", R2FileName = Guid.NewGuid().ToString(), DateCreated = DateTime.Now });
        await db.SaveChangesAsync();
        // The stored file sits under the storage root at the history prefix, the company tax id,
        // an excelHistory folder and the R2 name plus .xlsx.
        var key = Path.Combine(fixture.Configuration["StorageSettings:RootPath"], $"{StorageR2PreFix.EXCELIMPORTHISTORY}/{TaxId}/excelHistory/{stored}.xlsx");
        Directory.CreateDirectory(Path.GetDirectoryName(key));
        await File.WriteAllBytesAsync(key, new byte[] { 1, 2, 3 });
        var service = sp.GetRequiredService<IFileImportHistoryService>();

        var all = await service.GetAllExcelImportHistoriesAsync(CompanyCode, new MuiDataGridQueryOption());
        // Only this company's .xlsx rows come back, the newer feb before the older jan; feb.csv
        // and the OTHER company's row are left out.
        Assert.Equal(new[] { "feb.xlsx", "jan.xlsx" }, all.Result.Select(h => h.InputFileName));
        var jan = await service.GetExcelImportHistoriesAsync(CompanyCode, "jan.xlsx", new MuiDataGridQueryOption());
        Assert.Equal(stored.ToString(), Assert.Single(jan.Result).R2FileName);

        // Passing the stored Guid returns exactly the bytes written above.
        Assert.Equal(new byte[] { 1, 2, 3 }, await service.DownloadExcelImportHistoryFileAsync(CompanyCode, stored.ToString(), default));
        // A relative path name, an unknown Guid and a foreign company code each yield null rather
        // than bytes.
        Assert.Null(await service.DownloadExcelImportHistoryFileAsync(CompanyCode, "../../secret", default));
        Assert.Null(await service.DownloadExcelImportHistoryFileAsync(CompanyCode, Guid.NewGuid().ToString(), default));
        Assert.Null(await service.DownloadExcelImportHistoryFileAsync("NOPE", stored.ToString(), default));
    }

    [Fact]
    public async Task B29_request_logs_are_written_from_the_response_and_read_back()
    {
        await using var scope = fixture.Scope();
        var logs = scope.ServiceProvider.GetRequiredService<IRequestLogService>();

        // Each write returns 1; the first two share ETX-1, so the read below has to pick the later
        // one.
        Assert.Equal(1, await logs.AddRequestLog("Import", "{\"a\":1}", "ETX-1", new Response { IsSuccess = false, StatusCode = 400, Message = "bad date" }, true));
        Assert.Equal(1, await logs.AddRequestLog("Import", "{\"a\":2}", "ETX-1", new Response { IsSuccess = true, StatusCode = 200, Message = "ok" }, false));
        // With no response and no batch flag, the stored status fields are expected to stay null.
        Assert.Equal(1, await logs.AddRequestLog("Cancel", "{\"b\":1}", "ETX-2", null, null));

        var latest = await logs.GetLogByEtaxNoAsync("ETX-1");
        // The second ETX-1 entry wins, along with its raw payload.
        Assert.Equal((true, 200, "ok", "{\"a\":2}"), (latest.IsSuccess.Value, latest.StatusCode.Value, latest.Message, latest.RawData));
        var cancel = await logs.GetLogByEtaxNoAsync("ETX-2");
        Assert.Equal(("Cancel", (bool?)null, (bool?)null), (cancel.Action, cancel.IsSuccess, cancel.IsBatch));
        Assert.Equal("Cancel", (await logs.GetLogById(cancel.Id)).Action);
        Assert.Equal("{\"b\":1}", await logs.GetLogDataAsync(cancel.Id));
        // An id that no row has and an unknown etax number both give null.
        Assert.Null(await logs.GetLogDataAsync(-1));
        Assert.Null(await logs.GetLogByEtaxNoAsync("ETX-404"));
    }
}
