/*
 * Integration tests for the job-task services (IJobTaskService, IJobTaskV2Service,
 * IJobTaskDetailService and ICloudFlareService), run against the fixture's database, file roots
 * and message broker. Each test seeds its own company under a distinct code through Seed, then
 * adds jobs, documents and files with AddJob, Edit and Write, each save made in its own scope. It
 * then opens a fresh scope to call the services and assert on what they return and on the rows
 * they store. Tests that check events first bind a private queue to the fixture's exchange with
 * Listen, then act, then poll that queue with BusListener.Read.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using RabbitMQ.Client;
using valdaRia.Core.Domain.DTOs;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Dtos;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Xunit;
using ZonedDateTime;

namespace valdaRia.Tests;

// Jobs B1–B13: job and document listing, files, imports and statuses.
public class JobTaskTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    /// <summary>
    /// Read once for the class, so every seeded date, every dated folder name built with yyyyMMdd
    /// and every date-range query in a test share one instant.
    /// </summary>
    private static readonly DateTime Now = ZonedDateTimeHelper.Now;

    [Fact]
    public async Task B1_jobs_are_listed_with_status_counts()
    {
        var c = await Seed("B01");
        // J1 has one document at status 1001 and two at 9999; the per-job detail summary at the
        // end of this test expects exactly those two.
        await AddJob(c, "B01-J1", 1001, ("D1", 1001), ("D2", 9999), ("D3", 9999));
        await AddJob(c, "B01-J2", 9999, ("D1", 9999));
        await AddJob(c, "B01-J3", 9999);
        // Created 20 days ago, and the company's DayOfRecordDisplay is set to 10 just below, so
        // this job falls outside the display window for listing, lookup by id and detail listing.
        await AddJob(c, "B01-OLD", 9999, created: Now.AddDays(-20), docs: new[] { ("D1", 9999) }); // beyond the display limit
        await Edit(async db => (await db.Companies.FindAsync("B01")).DayOfRecordDisplay = 10);
        await using var scope = fixture.Scope();
        var jobs = Jobs(scope);

        // Take = 2 with RequiresCounts: Count carries the total of matching jobs (J1, J2 and J3,
        // not OLD), while Result holds only the first page of two.
        var page = await jobs.GetTasks("B01", new SyncfusionDataAdapterRequest { Take = 2, RequiresCounts = true });
        Assert.Equal((3, 2), (page.Count, page.Result.Count));
        var one = await jobs.GetTaskById("B01-J1", "B01");
        Assert.Equal(("Product B01", "Start"), (one.ProductName, one.StatusName));
        Assert.Null(await jobs.GetTaskById("NO-SUCH-JOB", "B01"));
        // The same job number under another company code gives null, so the company code scopes
        // the lookup.
        Assert.Null(await jobs.GetTaskById("B01-J1", "OTHER"));
        Assert.Null(await jobs.GetTaskById("B01-OLD", "B01"));
        Assert.Empty((await jobs.GetTaskDetails("B01-OLD", new SyncfusionDataAdapterRequest { Take = 10 }, "B01")).Result);
        var counts = await jobs.GetTasksStatusSummary("B01");
        // The count of three at 9999 includes B01-OLD (J2, J3 and OLD), so the status summary does
        // not apply the display window that the listing above does.
        Assert.Equal((1, 3), (counts.Single(s => s.StatusId == 1001).Count, counts.Single(s => s.StatusId == 9999).Count));
        // Within J1 only D2 and D3 are at 9999, hence 2.
        Assert.Equal(2, (await jobs.GetTaskDetailsStatusSummary("B01", "B01-J1")).Single(s => s.StatusId == 9999).Count);

        // Data is typed as object, so IsType both checks and casts it; the order of the grid rows
        // is not asserted, hence Order() before comparing.
        var grid = Assert.IsType<MuiDataGridResponse<JobTaskSummary>>((await V2(scope).GetTasks("B01", new MuiDataGridQueryOption())).Data);
        Assert.Equal(new[] { "B01-J1", "B01-J2", "B01-J3" }, grid.Result.Select(r => r.EtaxNo).Order());
    }

    [Fact]
    public async Task B2_a_jobs_documents_carry_download_flags_while_kept()
    {
        var c = await Seed("B02");
        await AddJob(c, "B02-J1", 9999, ("D1", 9999), ("D2", 9999));
        // Created 40 days ago, past the DayOfKeepFile of 30 set in Seed; its document is expected
        // to report the PDF download flag as false below.
        await AddJob(c, "B02-OLD", 9999, created: Now.AddDays(-40), docs: new[] { ("D3", 9999) });
        // The tax id matches the BuyerTaxNo that Detail gives every document, which is how
        // CustomerDetail.Address1 is expected to resolve in the single-detail lookup.
        await Edit(db => db.Customers.Add(new Customer { CompanyCode = "B02", TaxId = "1111111111111", Address1 = "Buyer Address", DateCreated = Now }));
        await using var scope = fixture.Scope();
        var jobs = Jobs(scope);

        var details = await jobs.GetTaskDetails("B02-J1", new SyncfusionDataAdapterRequest { Take = 10, RequiresCounts = true }, "B02");
        Assert.Equal(2, details.Count);
        Assert.All(details.Result, d => Assert.True(d.IsDowloadPdf && d.IsDowloadXml));
        Assert.False((await jobs.GetTaskDetails("B02-OLD", new SyncfusionDataAdapterRequest { Take = 10 }, "B02")).Result.Single().IsDowloadPdf);

        var one = await jobs.GetTaskDetail("B02-J1", "D1", "B02");
        // Detail stores the two addresses comma-joined in EmailAddress1; the detail view is
        // expected to split them back into a list.
        Assert.Equal(new[] { "a@x.test", "b@x.test" }, one.EmailAddresses);
        // Two items come from Detail's two JobTaskDetailItems; the token is the one Seed creates
        // for the company's product.
        Assert.Equal(("Remark D1", true, 2, "Buyer Address", "tok-B02"),
            (one.Remark, one.IsDowloadPdf, one.JobTaskDetailItems.Count, one.CustomerDetail.Address1, one.TemplateToken));

        var v2 = V2(scope);
        async Task<List<JobTaskDetailSummary>> V2Details(string etaxNo) =>
            ((MuiDataGridResponse<JobTaskDetailSummary>)(await v2.GetTaskDetails(etaxNo, new MuiDataGridQueryOption(), "B02")).Data).Result;
        Assert.Equal(new[] { true, true }, (await V2Details("B02-J1")).Select(d => d.IsDowloadXml));
        Assert.False((await V2Details("B02-OLD")).Single().IsDowloadXml);

        // The result follows the order of the requested DocumentNos (D2 then D1), not the order of
        // storage.
        var latest = await v2.GetLatestJobTaskDetailsByDocumentNo("B02", new DocumentSearchRequest { DocumentNos = new() { "D2", "D1" } }, default);
        Assert.Equal(new[] { "D2", "D1" }, ((List<JobTaskDetailSummary>)latest.Data).Select(d => d.DocumentNo));
        var unknown = await v2.GetLatestJobTaskDetailsByDocumentNo("B02", new DocumentSearchRequest { DocumentNos = new() { "NOPE" } }, default);
        // An unknown document number yields an Error412_InvalidData status rather than an empty
        // list.
        Assert.Equal(HttpStatusCode.Error412_InvalidData, unknown.status.Code);
    }

    [Fact]
    public async Task B3_a_documents_pdf_is_read_from_its_stored_path_r2_local_storage_or_docone()
    {
        var c = await Seed("B03");
        var r = await Seed("B03R"); // a company on R2 storage
        await AddJob(r, "B03R-J1", 9999, ("D1", 9999), ("D2", 9999));
        // Only B03R gets a storage provider row, so B03 keeps its local and DocOne lookups while
        // B03R is read from the R2 layout.
        await Edit(db => db.CompanyStorageProviders.Add(new CompanyStorageProvider { CompanyCode = "B03R", Type = 4, IsActive = true }));
        await Write(Path.Combine(fixture.Configuration["StorageSettings:RootPath"], "ValdaRia", "B03R", "OutBox", "Daily", Now.ToString("yyyyMMdd"), "PDF", "380_D1.pdf"), "r2 pdf");
        // Each of the four documents covers one lookup case: D1 an explicit stored path, D2 the
        // dated local folder, D3 a DocOne file id, and D4 no file at all.
        await AddJob(c, "B03-J1", 9999, ("D1", 9999), ("D2", 9999), ("D3", 9999), ("D4", 9999));
        var stored = await Write(Path.Combine(c.BasePath, "stored.pdf"), "stored pdf");
        await Write(Path.Combine(c.BasePath, "OutBox", "Daily", Now.ToString("yyyyMMdd"), "PDF", "D2.pdf"), "local pdf");
        var docOne = await Write(Path.Combine(fixture.Configuration["DocOneSettings:RootPath"], "B03", "77", "D3.pdf"), "docone pdf");
        await Edit(async db =>
        {
            (await db.JobTaskDetails.FindAsync("B03-J1", "D1")).Pdfpath = stored;
            (await db.JobTaskDetails.FindAsync("B03-J1", "D3")).PdfDocOneFileId = 77;
            (await db.Companies.FindAsync("B03")).IsDocOne = true;
        });

        await using var scope = fixture.Scope();
        var jobs = Jobs(scope);
        Assert.Equal("stored pdf", await Read(await jobs.GetTaskDetailPdfFile("B03-J1", "D1", "B03")));
        // Called without a company code, yet the local file for D2 is still found.
        Assert.Equal("local pdf", await Read(await jobs.GetTaskDetailPdfFile("B03-J1", "D2")));
        var (path, bytes) = await jobs.GetTaskDetailPdfFilePathAsync("B03-J1", "D3", "B03");
        // For DocOne the method returns a path and no bytes; both sides go through GetFullPath so
        // that differences in separators do not matter.
        Assert.Equal((Path.GetFullPath(docOne), null), (Path.GetFullPath(path), bytes));
        // A missing document and a document with no file both give Stream.Null itself, not null.
        Assert.Same(Stream.Null, await jobs.GetTaskDetailPdfFile("B03-J1", "NOPE", "B03"));
        Assert.Same(Stream.Null, await jobs.GetTaskDetailPdfFile("B03-J1", "D4", "B03")); // no file anywhere
        Assert.Equal("r2 pdf", await Read(await jobs.GetTaskDetailPdfFile("B03R-J1", "D1", "B03R")));
        Assert.Equal((null, null), await jobs.GetTaskDetailPdfFilePathAsync("B03R-J1", "D2", "B03R"));
        // A product that makes no PDF offers none.
        (await Db(scope).Products.FindAsync("PB03R", "T1")).IsPdf = false;
        // Relies on Db(scope) giving the same context within this scope, so the save persists the
        // IsPdf change made through the previous call.
        await Db(scope).SaveChangesAsync();
        // D1 does have an R2 file, so the (null, null) here comes from the product's IsPdf flag
        // alone.
        Assert.Equal((null, null), await jobs.GetTaskDetailPdfFilePathAsync("B03R-J1", "D1", "B03R"));
    }

    [Fact]
    public async Task B4_a_documents_xml_is_read_locally_or_from_r2()
    {
        var c = await Seed("B04");
        await AddJob(c, "B04-J1", 9999, ("D1", 9999), ("D2", 9999), ("D3", 9999));
        var localXml = await Write(Path.Combine(c.BasePath, "D1.xml"), "<local/>");
        // D1 is given an explicit Xmlpath, which is expected to win over any lookup by folder.
        await Edit(async db => (await db.JobTaskDetails.FindAsync("B04-J1", "D1")).Xmlpath = localXml);
        // For this company the R2 root carries a "Static" segment in place of the "ValdaRia" used
        // in B3.
        var r2 = Path.Combine(fixture.Configuration["StorageSettings:RootPath"], "Static", "B04", "OutBox", "Daily", Now.ToString("yyyyMMdd"));
        await Write(Path.Combine(r2, "XML", "380_D2.xml"), "<r2/>");
        await Write(Path.Combine(r2, "PDF", "D2.pdf"), "r2 pdf");
        await Write(Path.Combine(r2, "PDF", "D3.pdf"), "r2 pdf");
        // D31 starts with "D3", so this file checks that looking up D3 does not match another
        // document's XML by prefix.
        await Write(Path.Combine(r2, "XML", "380_D31.xml"), "<D31/>"); // another document's XML

        await using var scope = fixture.Scope();
        var jobs = Jobs(scope);
        Assert.Equal("<local/>", await Read(await jobs.GetTaskDetailXmlFileAsync("B04-J1", "D1", "B04")));
        // D2 has no Xmlpath, so its XML is expected to come from the R2 folder; the call passes no
        // company code.
        Assert.Equal("<r2/>", await Read(await jobs.GetTaskDetailXmlFileAsync("B04-J1", "D2")));
        // An unknown document gives null here, unlike the PDF lookup, which returns Stream.Null.
        Assert.Null(await jobs.GetTaskDetailXmlFileAsync("B04-J1", "NOPE"));
        var cloud = Get<ICloudFlareService>(scope);
        var file = await cloud.GetCloudFlareFile("B04-J1", "D2", "B04");
        // The R2 lookup returns the XML file name and the PDF bytes together.
        Assert.Equal(("380_D2.xml", "r2 pdf"), (file.XmlFilename, Encoding.UTF8.GetString(file.PdfContent)));
        Assert.Null(await cloud.GetCloudFlareFile("B04-J1", "D1", "B04")); // no R2 files for D1
        Assert.Null(await cloud.GetCloudFlareFile("B04-J1", "D3", "B04")); // no XML of D3
    }

    [Fact]
    public async Task B5_documents_are_imported_as_a_job()
    {
        var c = await Seed("B05");
        // Two deliveries: the first holds INV-1 and INV-2 with two addresses, the second holds
        // INV-3 with none.
        var import = Import(c, "B05-J1", ("INV-1", "INV-2"), ("INV-3", null));
        import.DeliveryModels[0].DeliveryInfo.JobTaskRequestId = "not-a-guid";
        await using (var scope = fixture.Scope())
        {
            // The import runs in one scope and is checked in another, so the assertions read saved
            // rows, not tracked entities.
            Assert.NotNull(await Jobs(scope).AddTask(import, workingFlag: Workings.Pdf | Workings.Xml));
        }
        await using (var scope = fixture.Scope())
        {
            var db = Db(scope);
            var job = await db.JobTasks.Include(t => t.JobTaskDetails).ThenInclude(d => d.JobTaskDetailItems).SingleAsync(t => t.EtaxNo == "B05-J1");
            // CountFile is 3, one per document across both deliveries, not 2 for the deliveries;
            // the Pdf|Xml flag is expected to be stored as 3.
            Assert.Equal((3, null, 3, false), (job.CountFile, job.JobTaskRequestId, job.WorkingFlag, job.JobType));
            var d1 = job.JobTaskDetails.Single(d => d.DocumentNo == "INV-1");
            // The two addresses are joined with a comma, Total 107 is parsed from the
            // GrandTotalAmount string, and eDeliveryType "1" is expected to give EReceipt.
            Assert.Equal(("a@x.test,b@x.test", 107m, DocumentDeliveryMethods.EReceipt), (d1.EmailAddress1, d1.Total, d1.DeliveryMethod));
            // Import gives each document three lines, one with an empty id, and only two items
            // with sequences 1 and 2 are expected back.
            Assert.Equal(new[] { 1, 2 }, d1.JobTaskDetailItems.Select(i => i.Sequence).Order());
            Assert.All(d1.JobTaskDetailItems, i => Assert.Equal("EA", i.UnitName));
            Assert.Null(job.JobTaskDetails.Single(d => d.DocumentNo == "INV-3").EmailAddress1);
            // One history row per imported document: 3.
            Assert.Equal(3, await db.JobTaskDetailHistories.CountAsync(h => h.EtaxNo == "B05-J1"));

            // A template whose product is not set up stops the import.
            db.TemplateTokens.Add(new TemplateToken { Token = "tok-B05-x", CompanyCode = "B05", ProductCode = "NOPROD", TemplateNo = "T1", IsActive = true });
            await db.SaveChangesAsync();
            var bad = Import(c, "B05-J2", ("INV-9", null));
            bad.DeliveryModels[0].DeliveryInfo.TemplateToken = "tok-B05-x";
            await Assert.ThrowsAsync<InvalidOperationException>(() => Jobs(scope).AddTask(bad));
            // After the exception no B05-J2 job exists, so no partial job is left behind.
            Assert.False(await db.JobTasks.AnyAsync(t => t.EtaxNo == "B05-J2"));
        }
    }

    [Fact]
    public async Task B6_the_newer_import_path_stores_a_generated_job_with_its_documents()
    {
        await Seed("B06");
        // The job is built by the caller on this path; its CountFile of 3 matches the three
        // documents passed in the first call.
        var job = new JobTask { EtaxNo = "B06-J1", CompanyCode = "B06", ProductCode = "PB06", TemplateNo = "T1", StatusId = 1001, CountFile = 3, DateCreated = Now };
        async Task<AddTransactionByJobTaskResultDto> Add(JobTask task, params (string, string)[] deliveries)
        {
            // Each call to Add gets its own scope, so the duplicate call further down starts on a
            // fresh context.
            await using var scope = fixture.Scope();
            var db = Db(scope);
            var c = await db.Companies.FindAsync("B06");
            var import = Import(c, task.EtaxNo, deliveries);
            import.DeliveryModels.Last().DeliveryInfo.CustomAction = "SkipRD";
            // The caller supplies company, product, token, profiles, working flag and group id in
            // this context object alongside the import data.
            var context = new AddTransactionByJobTaskDto
            {
                Company = c, Product = await db.Products.FindAsync("PB06", "T1"), JobTask = task, TemplateToken = await db.TemplateTokens.FindAsync("tok-B06"),
                CompanyProfiles = await db.CompanyProfiles.ToListAsync(), WorkingFlag = Workings.Pdf | Workings.Xml, GroupId = "group-1",
            };
            return await Jobs(scope).AddTransactionsByJobTaskAsync(context, import);
        }
        var result = await Add(job, ("G-1", "G-2"), ("G-3", null));
        // The result's message is shown as the failure text if the import reports failure.
        Assert.True(result.IsSuccess, result.Message);
        await using (var scope = fixture.Scope())
        {
            var db = Db(scope);
            Assert.Equal(3, (await db.JobTasks.FindAsync("B06-J1")).CountFile);
            var details = await db.JobTaskDetails.Where(d => d.EtaxNo == "B06-J1").OrderBy(d => d.DocumentNo).ToListAsync();
            Assert.Equal(new[] { "G-1", "G-2", "G-3" }, details.Select(d => d.DocumentNo));
            // G-1 comes from the first delivery, with the comma-joined addresses, no RD status and
            // status 1001.
            Assert.Equal(("a@x.test,b@x.test", null, 1001), (details[0].EmailAddress1, details[0].RdstatusId, details[0].StatusId));
            Assert.Null(details[1].EmailAddress1);
            // G-3 sits in the SkipRD delivery: RD status 4009 and no Xmlpath.
            Assert.Equal((4009, null), (details[2].RdstatusId, details[2].Xmlpath)); // SkipRD
            // One request log per document under the group id; each log's raw data holds its own
            // document number as a JSON string.
            var logs = await db.RequestLogDetails.Where(r => r.EtaxNo == "B06-J1" && r.GroupId == "group-1").ToListAsync();
            Assert.Equal(3, logs.Count);
            Assert.Contains("\"G-3\"", logs.Single(l => l.DocumentNo == "G-3").RawData);
            // As on the older import path, three detail lines give two stored items.
            Assert.Equal(2, await db.JobTaskDetailItems.CountAsync(i => i.ETaxNo == "B06-J1" && i.DocumentNo == "G-1"));
            Assert.Equal(3, await db.JobTaskDetailHistories.CountAsync(h => h.EtaxNo == "B06-J1"));
        }
        // The same job and document again break the key: reported, not thrown.
        var again = await Add(new JobTask { EtaxNo = "B06-J1", CompanyCode = "B06", ProductCode = "PB06", TemplateNo = "T1", DateCreated = Now }, ("G-1", null));
        Assert.False(again.IsSuccess);
        Assert.False(string.IsNullOrEmpty(again.Message));
    }

    [Fact]
    public async Task B6_each_delivery_keeps_its_own_revise_request_and_delivery_methods()
    {
        var c = await Seed("B6D");
        // The earlier job J0 already holds N-1 and N-2 at 9999; the new import repeats both
        // numbers.
        await AddJob(c, "B6D-J0", 9999, ("N-1", 9999), ("N-2", 9999));
        // The company gets PostEReviseAllow before the Revise import runs.
        await Edit(async db => (await db.Companies.FindAsync("B6D")).EnabledFeatures = EnabledFeatures.PostEReviseAllow);
        var import = Import(c, "B6D-J1", ("N-1", null), ("N-2", null));
        (import.DeliveryModels[0].DeliveryInfo.CustomAction, import.DeliveryModels[0].DeliveryInfo.IsAlertbySMS) = ("Revise", "1");
        await using (var scope = fixture.Scope())
        {
            var db = Db(scope);
            var result = await Jobs(scope).AddTransactionsByJobTaskAsync(new AddTransactionByJobTaskDto
            {
                Company = await db.Companies.FindAsync("B6D"), Product = await db.Products.FindAsync("PB6D", "T1"), TemplateToken = await db.TemplateTokens.FindAsync("tok-B6D"),
                JobTask = new JobTask { EtaxNo = "B6D-J1", CompanyCode = "B6D", ProductCode = "PB6D", TemplateNo = "T1", StatusId = 1001, CountFile = 2, DateCreated = Now },
            }, import);
            Assert.True(result.IsSuccess, result.Message);
        }
        await using (var scope = fixture.Scope())
        {
            var d = await Db(scope).JobTaskDetails.Where(x => x.CompanyCode == "B6D").ToDictionaryAsync(x => x.EtaxNo + "/" + x.DocumentNo);
            // N-1 of the earlier job is expected to move to 9990, while N-2 stays at 9999.
            Assert.Equal((9990, 9999), (d["B6D-J0/N-1"].StatusId, d["B6D-J0/N-2"].StatusId)); // only the first delivery revises
            // The SMS flag adds SMSNotify to EReceipt for N-1 only.
            Assert.Equal((DocumentDeliveryMethods.EReceipt | DocumentDeliveryMethods.SMSNotify, DocumentDeliveryMethods.EReceipt), (d["B6D-J1/N-1"].DeliveryMethod, d["B6D-J1/N-2"].DeliveryMethod));
        }
    }

    [Fact]
    public async Task B7_the_legacy_import_stores_one_document_per_request()
    {
        var c = await Seed("B07");
        // Each request wraps a one-delivery import; its job number is unused because AddTask takes
        // "B07-J1" directly.
        var requests = new[] { "L-1", "L-2" }.Select(no => new SendDataRequestModel { RawData = Import(c, "ignored", (no, null)) }).ToList();
        // The second request's DeliveryInfo keeps only the token: no addresses and no
        // eDeliveryType.
        requests[1].RawData.DeliveryModels[0].DeliveryInfo = new DeliveryInfo { TemplateToken = "tok-B07" };
        await using (var scope = fixture.Scope())
        {
            Assert.True(await Jobs(scope).AddTask(requests, "B07-J1"));
        }
        await using (var scope = fixture.Scope())
        {
            var job = await Db(scope).JobTasks.Include(t => t.JobTaskDetails).SingleAsync(t => t.EtaxNo == "B07-J1");
            // The job gets JobStatus.DataValid, and CountFile 2 equals the number of requests.
            Assert.Equal(((int)JobStatus.DataValid, 2), (job.StatusId, job.CountFile));
            Assert.Equal(new[] { "L-1", "L-2" }, job.JobTaskDetails.Select(d => d.DocumentNo).Order());
            // L-2 had no address and is stored with an empty string, not null as on the newer
            // path; Price 100 comes from TaxBasisTotalAmount.
            Assert.Equal(("", 100m), job.JobTaskDetails.Where(d => d.DocumentNo == "L-2").Select(d => (d.EmailAddress1, d.Price)).Single());
        }
    }

    [Fact]
    public async Task B8_job_and_document_statuses_are_set_and_published()
    {
        var c = await Seed("B08");
        await AddJob(c, "B08-J1", 1001, ("D1", 1001), ("D2", 1001));
        await AddJob(c, "B08-J2", 1001, ("D1", 1001), ("D2", 9999));
        // The queue is bound before any update, so every event published below can be read.
        await using var bus = await Listen("UpdateJobTaskStatusEvent", "UpdateJobTaskDetailStatusEvent", "UpdateJobTaskStatEvent", "WebhookNotificationEvent");
        await using (var scope = fixture.Scope())
        {
            var jobs = Jobs(scope);
            var db = Db(scope);
            var job = await db.JobTasks.Include(t => t.JobTaskDetails).SingleAsync(t => t.EtaxNo == "B08-J1");
            await jobs.UpdateStatusTaskAndTaskDetail(job, JobStatus.Success);
            // Checked on the tracked entity right after the call: each detail gets 9999 and a
            // completion date, and the job gets a DateCompleted.
            Assert.True(job.DateCompleted != null && job.JobTaskDetails.All(d => d.StatusId == 9999 && d.DateCompleted != null));
            Assert.True(await jobs.UpdateStatusTask("B08-J2", JobStatus.DataValid, "A"));
            // A second message on J2; the stored ErrorMessage "AB" checked later shows the two
            // messages concatenated in call order.
            await jobs.UpdateStatusTask("B08-J2", JobStatus.DataValid, "B");
            await jobs.UpdateStatusTask(job, JobStatus.DataValid, "late"); // final: kept, still published
            // An unknown job number still returns true.
            Assert.True(await jobs.UpdateStatusTask("NO-SUCH-JOB", JobStatus.DataValid));
            var details = await db.JobTaskDetails.Where(d => d.EtaxNo == "B08-J2").OrderBy(d => d.DocumentNo).ToListAsync();
            await Get<IJobTaskDetailService>(scope).UpdateStatusTaskDetails(details, JobStatus.Canceled, "bad");
            // D1 (at 1001) is expected to be cancelled with the message, while D2, already at
            // 9999, keeps its status.
            Assert.Equal((9990, "bad", 9999), (details[0].StatusId, details[0].ErrorMessage, details[1].StatusId));
            // The test saves the tracked detail changes itself before reading them back in the
            // next scope.
            await db.SaveChangesAsync();
        }
        await using (var scope = fixture.Scope())
        {
            var all = await Db(scope).JobTasks.Where(t => t.CompanyCode == "B08").ToDictionaryAsync(t => t.EtaxNo);
            // J1 keeps 9999 with no message, so the "late" update changed nothing stored.
            Assert.Equal((9999, null, 1002, "AB"), (all["B08-J1"].StatusId, all["B08-J1"].ErrorMessage, all["B08-J2"].StatusId, all["B08-J2"].ErrorMessage));
        }
        // Read(12) waits for 4 + 3 + 3 + 2 events, the sum of the counts asserted below; if fewer
        // arrive within ten seconds the counts fail.
        var events = await bus.Read(12);
        int Count(string name, Func<JObject, bool> when = null) => events.Count(e => e.Name == name && (when == null || when(e.Body)));
        Assert.Equal(4, Count("UpdateJobTaskStatusEvent"));
        Assert.Equal(1, Count("UpdateJobTaskStatusEvent", b => (string)b["EtaxNo"] == "B08-J2" && (string)b["ErrorMessage"] == "A"));
        Assert.Equal(3, Count("UpdateJobTaskDetailStatusEvent"));
        Assert.Equal((2, 1), (Count("UpdateJobTaskStatEvent", b => (bool)b["IsSuccess"]), Count("UpdateJobTaskStatEvent", b => !(bool)b["IsSuccess"])));
        Assert.Equal(2, Count("WebhookNotificationEvent"));
    }

    [Fact]
    public async Task B9_a_job_is_cancelled_with_its_documents()
    {
        var c = await Seed("B09");
        await AddJob(c, "B09-J1", 1001, ("D1", 1001), ("D2", 1001));
        await using (var scope = fixture.Scope())
        {
            Assert.True(await Jobs(scope).CancelTaskById("B09-J1"));
            Assert.False(await Jobs(scope).CancelTaskById("NO-SUCH-JOB"));
        }
        await using (var scope = fixture.Scope())
        {
            var db = Db(scope);
            Assert.Equal(9990, (await db.JobTasks.FindAsync("B09-J1")).StatusId);
            Assert.All(await db.JobTaskDetails.Where(d => d.EtaxNo == "B09-J1").ToListAsync(), d => Assert.Equal(9990, d.StatusId));
        }
    }

    [Fact]
    public async Task B10_manual_jobs_are_recorded_and_cancelled_by_order_number()
    {
        await Seed("B10");
        await using var bus = await Listen("UpdateReportDateDocumentEvent");
        // Both manual jobs share ORDER-1, so a single cancel by that order number reaches both;
        // each job has two documents, each with one PDF state.
        JobTaskManualDto Manual(string no) => new()
        {
            EtaxNo = no, JobOrderNo = "ORDER-1", CompanyCode = "B10", ProductCode = "PB10", TemplateNo = "T1", CountFile = 2, StatusId = 9999, DateCreated = Now,
            JobTaskDetails = new[] { "M1", "M2" }.Select(d => new JobTaskDetailManualDto
            {
                EtaxNo = no, DocumentNo = d, CompanyCode = "B10", ProductCode = "PB10", TemplateNo = "T1", DocumentType = "380", DateDocument = Now, StatusId = 9999, DateCreated = Now,
                JobTaskDetailStates = new() { new JobTaskDetailStateManualDto { EtaxNo = no, DocumentNo = d, StateType = "PDF", StatusId = 9999, DateCreated = Now } }
            }).ToList()
        };
        await using (var scope = fixture.Scope())
        {
            var jobs = Jobs(scope);
            await jobs.AddJobTaskManualAsync(Manual("B10-J1"));
            await jobs.AddJobTaskManualAsync(Manual("B10-J2"));
            // A null job and an unknown order are awaited with no assertion, so the test only
            // requires that they do not throw.
            await jobs.AddJobTaskManualAsync(null);
            await jobs.CancelJobTaskManualAsync("NO-SUCH-ORDER");
            // Two jobs with two documents each: 4 details and 4 states.
            Assert.Equal(4, await Db(scope).JobTaskDetails.CountAsync(d => d.CompanyCode == "B10" && d.StatusId == 9999));
            Assert.Equal(4, await Db(scope).JobTaskDetailStates.CountAsync(s => s.EtaxNo.StartsWith("B10-")));
        }
        await using (var scope = fixture.Scope())
        {
            await Jobs(scope).CancelJobTaskManualAsync("ORDER-1");
        }
        await using (var scope = fixture.Scope())
        {
            var db = Db(scope);
            Assert.All(await db.JobTasks.Where(t => t.CompanyCode == "B10").ToListAsync(), t => Assert.Equal(9990, t.StatusId));
            // Cancelling by order sets every job and document to 9990 and every document's RD
            // status to 4009.
            Assert.All(await db.JobTaskDetails.Where(d => d.CompanyCode == "B10").ToListAsync(), d => Assert.Equal((9990, 4009), (d.StatusId, d.RdstatusId)));
        }
        // One report-date event per cancelled document, 4 in all; the filter keeps only events for
        // this company.
        Assert.Equal(4, (await bus.Read(4)).Count(e => (string)e.Body["CompanyCode"] == "B10"));
    }

    [Fact]
    public async Task B11_jobs_to_regenerate_are_found_and_stamped()
    {
        var c = await Seed("B11");
        await AddJob(c, "B11-J1", 9999, ("D1", 9999), ("D2", 1001));
        await AddJob(c, "B11-J2", 9999, ("D1", 9999));
        await AddJob(c, "B11-J3", 1001, ("D1", 1001));
        await using var scope = fixture.Scope();
        var jobs = Jobs(scope);

        // The range is today to today; J1 and J2 (9999) are found while J3 (1001) is not, even
        // though J1 holds a document at 1001.
        var found = await jobs.GetJobTasksByCompanyCode(new ReGenerateDocumentDto { CompanyCode = "B11", DateStart = Now.Date, DateEnd = Now.Date });
        Assert.Equal(new[] { "B11-J1", "B11-J2" }, found.Select(t => t.EtaxNo).Order());
        // A start of tomorrow with no end finds nothing.
        Assert.Empty(await jobs.GetJobTasksByCompanyCode(new ReGenerateDocumentDto { CompanyCode = "B11", DateStart = Now.AddDays(1) }));

        Assert.True(await jobs.UpdateJobTaskDateRegenerateAsync("B11-J1"));
        Assert.False(await jobs.UpdateJobTaskDateRegenerateAsync("NO-SUCH-JOB"));
        // AsNoTracking reads the stored row instead of an entity this context may already track.
        Assert.NotNull((await Db(scope).JobTasks.AsNoTracking().SingleAsync(t => t.EtaxNo == "B11-J1")).DateRegenerate);
        // Only D2 of J1 is not at 9999.
        Assert.Equal("D2", (await jobs.GetNonSuccessJobTaskDetailAsync("B11-J1")).Single().DocumentNo);
    }

    [Fact]
    public async Task B12_a_jobs_document_statuses_export_to_xlsx()
    {
        var c = await Seed("B12");
        await AddJob(c, "B12-J1", 9999, ("D1", 9999), ("D2", 9100));
        // An extra XML state for D2, whose status is 9100.
        await Edit(db => db.JobTaskDetailStates.Add(new JobTaskDetailState { EtaxNo = "B12-J1", DocumentNo = "D2", StateType = "XML", StatusId = 9999, DateCreated = Now }));
        await using var scope = fixture.Scope();
        // The service returns a stream that ExcelPackage loads; the data sheet is named "Datas".
        using var xlsx = new ExcelPackage(await V2(scope).GetJobDetailSummaryXlsL("B12", "B12-J1", new ReportQueryXlsx()));
        var ws = xlsx.Workbook.Worksheets["Datas"];
        Assert.Equal("DocumentNo", ws.Cells[1, 1].Value);
        // Row 2 is D1: number, buyer name from Detail, two "Success" cells and "NoData" in the
        // fifth column.
        Assert.Equal(new object[] { "D1", "Buyer D1", "Success", "Success", "NoData" }, Enumerable.Range(1, 5).Select(i => ws.Cells[2, i].Value));
        // Row 3 checks only columns 1, 3 and 4 for D2.
        Assert.Equal(new object[] { "D2", "Success", "Rejected by RD" }, new[] { 1, 3, 4 }.Select(i => ws.Cells[3, i].Value));

        // An unknown job with a null query still yields a workbook with the Datas sheet and no
        // data row.
        using var empty = new ExcelPackage(await V2(scope).GetJobDetailSummaryXlsL("B12", "NO-SUCH-JOB", null));
        Assert.Null(empty.Workbook.Worksheets["Datas"].Cells[2, 1].Value);
    }

    [Fact]
    public async Task B13_daily_finished_documents_leave_out_referenced_ones_and_negate_credit_notes()
    {
        var c = await Seed("B13");
        // A fixed date, so that the query string "2024-05-01" matches the documents' DateDocument.
        var day = new DateTime(2024, 5, 1, 10, 0, 0);
        // A1 and A4 at 9999, A3 at 1001; A2 is changed below.
        await AddJob(c, "B13-J1", 9999, docDate: day, docs: new[] { ("A1", 9999), ("A2", 9999), ("A3", 1001), ("A4", 9999) });
        await Edit(async db =>
        {
            (await db.JobTaskDetails.FindAsync("B13-J1", "A2")).DocumentType = "81";
            // R1, dated three days later, refers to A4; A4 is expected to drop out of the list for
            // 2024-05-01 even though it is at 9999.
            db.JobTaskDetails.Add(Detail(c, "B13-J1", "R1", 9999, day.AddDays(3), refNo: "A4"));
        });
        await using var scope = fixture.Scope();
        async Task<List<DailyJobTaskDetail>> Daily(string date) =>
            ((MuiDataGridResponse<DailyJobTaskDetail>)(await V2(scope).GetDailyJobTask("B13", "PB13", "T1", date, new MuiDataGridQueryOption())).Data).Result;
        var daily = await Daily("2024-05-01");
        // Only A1 and A2 remain: A3 is at 1001, A4 is referenced, and R1 falls on another date.
        Assert.Equal(new[] { "A1", "A2" }, daily.Select(d => d.DocumentNo).Order());
        Assert.Equal((-100m, -7m, -107m), daily.Where(d => d.DocumentNo == "A2").Select(d => (d.Price, d.Vat, d.Total)).Single());
        Assert.Equal(107m, daily.Single(d => d.DocumentNo == "A1").Total);
        // A date string that cannot be parsed gives an empty list, not an exception.
        Assert.Empty(await Daily("not a date"));
    }

    [Fact]
    public async Task Import_rules_revise_skip_signing_number_docone_ids_and_append_to_a_job()
    {
        var c = await Seed("R01");
        await Edit(async db =>
        {
            (await db.Companies.FindAsync("R01")).EnabledFeatures = EnabledFeatures.PostEReviseAllow | EnabledFeatures.ImportCustomData;
            (await db.Products.FindAsync("PR01", "T1")).IsDocOne = true;
        });
        await using (var scope = fixture.Scope())
        {
            // With docOneIdStart 100 the ids are expected to be handed out PDF then XML per
            // document: X-1 gets 100 and 101, X-2 gets 102 and 103.
            await Jobs(scope).AddTask(Import(c, "R01-J1", ("X-1", "X-2")), workingFlag: Workings.Pdf | Workings.Xml, docOneIdStart: 100);
        }
        // A revision of X-1 that refers to X-2, printed before signing with a wrong date.
        var revise = Import(c, "R01-J2", ("X-1", null));
        revise.DeliveryModels[0].DeliveryInfo.CustomAction = "Revise";
        var header = revise.DeliveryModels[0].Documents[0].Header;
        // The revision refers to X-2, which is expected to end up as its RefDocumentNo.
        header.AdditionalReferencedDocument.IssueAssignedId = "X-2";
        header.Custom.Custom33 = "2024-05-02";
        await using (var scope = fixture.Scope())
        {
            // With PDF signing skipped, the revised row is expected to get RD status 4009 and no
            // Xmlpath.
            await Jobs(scope).AddTask(revise, skipSignPdfPrinting: true);
        }
        await using (var scope = fixture.Scope())
        {
            var existing = await Db(scope).JobTasks.AsNoTracking().SingleAsync(t => t.EtaxNo == "R01-J2");
            // Passing the saved R01-J2 as existingTask appends X-3 to that job; the "ignored" job
            // number in the import is not used.
            await Jobs(scope).AddTask(Import(c, "ignored", ("X-3", null)), existingTask: existing);
        }
        await using (var scope = fixture.Scope())
        {
            var db = Db(scope);
            var d = await db.JobTaskDetails.AsNoTracking().Where(d => d.CompanyCode == "R01").ToDictionaryAsync(d => d.EtaxNo + "/" + d.DocumentNo);
            Assert.Equal((100L, 101L, 102L, 103L), (d["R01-J1/X-1"].PdfDocOneFileId, d["R01-J1/X-1"].XmlDocOneFileId, d["R01-J1/X-2"].PdfDocOneFileId, d["R01-J1/X-2"].XmlDocOneFileId));
            // The Custom32 value that Import sets on every header survives in the stored Custom
            // JSON.
            Assert.Contains("\"Custom32\":\"E\"", d["R01-J1/X-2"].Custom);
            // The revision marks the original J1/X-1 as 9990.
            Assert.Equal(9990, d["R01-J1/X-1"].StatusId);
            var revised = d["R01-J2/X-1"];
            Assert.Equal((9999, 4009, null, "X-2"), (revised.StatusId, revised.RdstatusId, revised.Xmlpath, revised.RefDocumentNo));
            Assert.Contains("R01-J2/X-3", d.Keys);
            var job = await db.JobTasks.FindAsync("R01-J2");
            // R01-J2 now holds X-1 and the appended X-3, so CountFile is 2, with SuccessQty 1.
            Assert.Equal((1, 2), (job.SuccessQty, job.CountFile));
            // The Revised event lands on X-2, the referenced document, while the Revise event
            // below is recorded on the new X-1.
            Assert.True(await db.JobTaskDetailHistories.AnyAsync(h => h.EtaxNo == "R01-J1" && h.DocumentNo == "X-2" && h.EventId == (int)EventHistoryType.Revised));
            Assert.True(await db.JobTaskDetailHistories.AnyAsync(h => h.EtaxNo == "R01-J2" && h.DocumentNo == "X-1" && h.EventId == (int)EventHistoryType.Revise));
        }
    }

    // ---- helpers ----

    private static T Get<T>(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();
    /// <summary>
    /// Db, Jobs and V2 resolve services from the given scope, so calls made in one scope share its
    /// context.
    /// </summary>
    private static ValdaRiaDbContext Db(AsyncServiceScope scope) => Get<ValdaRiaDbContext>(scope);
    private static IJobTaskService Jobs(AsyncServiceScope scope) => Get<IJobTaskService>(scope);
    private static IJobTaskV2Service V2(AsyncServiceScope scope) => Get<IJobTaskV2Service>(scope);

    /// <summary>
    /// Applies the change and saves on one scoped context, then disposes the scope, so later scopes
    /// read committed rows instead of tracked entities.
    /// </summary>
    private async Task Edit(Func<ValdaRiaDbContext, Task> change)
    {
        await using var scope = fixture.Scope();
        await change(Db(scope));
        await Db(scope).SaveChangesAsync();
    }

    /// <summary>
    /// Wraps a synchronous change in the async overload.
    /// </summary>
    private Task Edit(Action<ValdaRiaDbContext> change) => Edit(db => { change(db); return Task.CompletedTask; });

    // A company with product P<code>/T1, token tok-<code> and one seller profile.
    private async Task<Company> Seed(string code)
    {
        // BasePath sits under the temp folder, the fixture's name and the company code, so local
        // file tests of different companies do not overlap.
        var company = new Company
        {
            CompanyCode = code, TaxId = "0105550000001", GuId = Guid.NewGuid(), DayOfKeepFile = 30,
            BasePath = Path.Combine(Path.GetTempPath(), fixture.Name, "files", code), IsActive = true, DateCreated = Now
        };
        await Edit(async db =>
        {
            db.Companies.Add(company);
            db.Products.Add(new Product { ProductCode = "P" + code, TemplateNo = "T1", CompanyCode = code, ProductName = "Product " + code, WorkingFlag = 3, IsPdf = true, IsActive = true });
            db.TemplateTokens.Add(new TemplateToken { Token = "tok-" + code, CompanyCode = code, ProductCode = "P" + code, TemplateNo = "T1", IsActive = true });
            // The profile is tied to the company through TenantId = GuId; its code is the company
            // code plus "0001".
            db.CompanyProfiles.Add(new CompanyProfile { CompanyCode = code + "0001", TenantId = company.GuId, TaxId = "0105550000001", BranchNo = "00000", IsActive = true });
        });
        return company;
    }

    /// <summary>
    /// Every document gets the same amounts (100, 7, 107), a buyer name built from its number, two
    /// items with sequences 1 and 2, and the job's creation date when one is given.
    /// </summary>
    private static JobTaskDetail Detail(Company c, string etaxNo, string no, int status, DateTime date, DateTime? created = null, string refNo = null) => new()
    {
        EtaxNo = etaxNo, DocumentNo = no, CompanyCode = c.CompanyCode, ProductCode = "P" + c.CompanyCode, TemplateNo = "T1", DocumentType = "380",
        DateDocument = date, RefDocumentNo = refNo, BuyerTaxNo = "1111111111111", BuyerName = "Buyer " + no, EmailAddress1 = "a@x.test,b@x.test",
        Price = 100, Vat = 7, Total = 107, Remark = "Remark " + no, StatusId = status, DateCreated = created ?? Now,
        JobTaskDetailItems = Enumerable.Range(1, 2).Select(i => new JobTaskDetailItem { ETaxNo = etaxNo, CompanyCode = c.CompanyCode, DocumentNo = no, Sequence = i }).ToList()
    };

    /// <summary>
    /// Forwards no dates, so callers can list documents directly without naming them.
    /// </summary>
    private Task AddJob(Company c, string etaxNo, int status, params (string No, int Status)[] docs) => AddJob(c, etaxNo, status, null, null, docs);

    /// <summary>
    /// CountFile is set from the number of documents; the details take the job's created date, so
    /// an old job also has old documents.
    /// </summary>
    private Task AddJob(Company c, string etaxNo, int status, DateTime? created = null, DateTime? docDate = null, params (string No, int Status)[] docs) =>
        Edit(db => db.JobTasks.Add(new JobTask
        {
            EtaxNo = etaxNo, CompanyCode = c.CompanyCode, ProductCode = "P" + c.CompanyCode, TemplateNo = "T1", StatusId = status, WorkingFlag = 3,
            CountFile = docs.Length, DateCreated = created ?? Now,
            JobTaskDetails = docs.Select(d => Detail(c, etaxNo, d.No, d.Status, docDate ?? Now, created)).ToList()
        }));

    // One delivery per tuple (the first with two addresses); Second, when given, is a second document of it.
    private static DataImportModel Import(Company c, string etaxNo, params (string First, string Second)[] deliveries) => new()
    {
        DeliveryModels = deliveries.Select((d, i) => new DeliveryModel
        {
            eTaxNo = etaxNo,
            DeliveryInfo = new DeliveryInfo { TemplateToken = "tok-" + c.CompanyCode, EmailAddress1 = i == 0 ? "a@x.test" : null, EmailAddress2 = i == 0 ? "b@x.test" : null, eDeliveryType = "1" },
            Documents = new[] { d.First, d.Second }.Where(n => n != null).Select(n => new Document
            {
                Header = new Header
                {
                    ExchangedDocument = { Id = n, TypeCode = "380", IssueDateTime = "2024-05-01" },
                    SellerTradeParty = { TaxId = "010555000000100000", Name = "Seller" },
                    BuyerTradeParty = { TaxId = "1111111111111", Name = "Buyer " + n },
                    SpecifiedTradeSettlementHeaderMonetarySummation = { TaxBasisTotalAmount = "100", TaxTotalAmount = "7", GrandTotalAmount = "107" },
                    Custom = { Custom32 = "E" }
                },
                Details = new[] { "SKU1", "", "SKU2" }.Select(id => new Detail { IncludedSupplyChainTradeLineItem = { Id = id, Name = "Item " + id, BilledQuantityUnit = "EA" } }).ToList()
            }).ToList()
        }).ToList()
    };

    private static async Task<string> Write(string path, string text)
    {
        // Creates any missing folders first; the returned path can then be stored as a document's
        // file path.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        await File.WriteAllTextAsync(path, text);
        return path;
    }

    private static async Task<string> Read(Stream stream)
    {
        // Disposing the reader also closes the stream that the service returned.
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    // A queue of the test's own, bound to the fixture's exchange for the given event names.
    private async Task<BusListener> Listen(params string[] eventNames)
    {
        // Broker settings come from the EventBus section of the fixture's configuration.
        var s = fixture.Configuration.GetSection("EventBus");
        var connection = await new ConnectionFactory { HostName = s["HostName"], Port = int.Parse(s["Port"]), UserName = s["UserName"], Password = s["Password"] }.CreateConnectionAsync();
        var channel = await connection.CreateChannelAsync();
        // Declares the direct exchange named after the fixture, so binding works even if nothing
        // has been published to it yet.
        await channel.ExchangeDeclareAsync(fixture.Name, ExchangeType.Direct, durable: true);
        // An empty name asks the broker for a server-named queue; exclusive and auto-delete remove
        // it when the connection closes.
        var queue = (await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true)).QueueName;
        // Each event name is bound as a routing key, and Read takes each event's name back from
        // that key.
        foreach (var name in eventNames) await channel.QueueBindAsync(queue, fixture.Name, name);
        return new BusListener(connection, channel, queue);
    }

    /// <summary>
    /// One received event: its routing key and its body parsed as JSON.
    /// </summary>
    private sealed record BusEvent(string Name, JObject Body);

    /// <summary>
    /// Owns the connection and channel that Listen opened and disposes both.
    /// </summary>
    private sealed class BusListener(IConnection connection, IChannel channel, string queue) : IAsyncDisposable
    {
        // Waits (10 s at most) until `expected` events arrived.
        public async Task<List<BusEvent>> Read(int expected)
        {
            var events = new List<BusEvent>();
            // Stops at the expected count or after ten seconds, whichever comes first, and returns
            // whatever arrived, possibly fewer events.
            for (var until = DateTime.UtcNow.AddSeconds(10); events.Count < expected && DateTime.UtcNow < until;)
            {
                // Auto-acknowledged, so each message is removed from the queue as it is taken.
                var got = await channel.BasicGetAsync(queue, autoAck: true);
                // An empty queue means a 100 ms pause before polling again; otherwise the body is
                // decoded as UTF-8 JSON.
                if (got == null) await Task.Delay(100);
                else events.Add(new BusEvent(got.RoutingKey, JObject.Parse(Encoding.UTF8.GetString(got.Body.Span))));
            }
            return events;
        }

        public async ValueTask DisposeAsync()
        {
            // The channel is closed before the connection it belongs to.
            await channel.DisposeAsync();
            await connection.DisposeAsync();
        }
    }
}
