/*
 * Serves job task and job task detail queries for a data-grid front end, and builds an Excel
 * status summary. Most query methods first get a display limit date from the company repository,
 * pass it with the grid options to a repository, and wrap the outcome in a ResponseMessage. The
 * only state is the injected repositories. GetTaskDetails then sets per-row download flags from
 * the company's file retention days and the task's working flags. GetDailyJobTask filters and
 * sign-flips rows in memory, and GetJobDetailSummaryXlsL loads status names before handing rows to
 * CreateXlsx.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Data.Repository;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Drawing;
using ZonedDateTime;
using LinqKit;

namespace valdaRia.Core.Application.Services
{
    public class JobTaskV2Service : IJobTaskV2Service
    {
        private readonly IJobTaskV2Repository jobTaskV2Repository;
        private readonly IJobTaskDetailV2Repository jobTaskDetailV2Repository;
        private readonly ICompanyRepository companyRepository;
        private readonly IDocumentRepository documentRepository;
        private readonly IStatusRepository statusRepository;


        public JobTaskV2Service(IJobTaskV2Repository jobTaskV2Repository,
                                ICompanyRepository companyRepository,
                                IJobTaskDetailV2Repository jobTaskDetailV2Repository,
                                IDocumentRepository documentRepository,
                                IStatusRepository statusRepository)
        {
            this.jobTaskV2Repository = jobTaskV2Repository;
            this.companyRepository = companyRepository;
            this.jobTaskDetailV2Repository = jobTaskDetailV2Repository;
            this.documentRepository = documentRepository;
            this.statusRepository = statusRepository;
        }

        public async Task<ResponseMessage> GetTaskDetails(string eTaxNo, MuiDataGridQueryOption request, string companyCode = null)
        {
            // The limit date comes from the company's settings and goes to the repository with the
            // grid options; companyCode defaults to null when the caller omits it.
            var limitDate = await companyRepository.GetDayRecordDisplayLimitAsync(companyCode);
            var details = await jobTaskDetailV2Repository.GetByTaskNo(eTaxNo, request, companyCode, limitDate);
            // A null Result is answered with a 412 and an empty message. A zero Count returns the
            // result unchanged, before the company lookup that reads the first row.
            if (details.Result == null)
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.Error412_InvalidData, ""));

            if (details.Count == 0)
                return new ResponseMessage(details);

            // The company is taken from the first row's CompanyCode, not from the companyCode
            // argument, and its DayOfKeepFile applies to every row below.
            var company = await companyRepository.GetByIdAsync(details.Result.First().CompanyCode);
            // The task's WorkingFlag is read untracked and cast to Workings, a bit-flag set whose
            // PDF and XML bits are tested separately below.
            var workingFlag = await jobTaskV2Repository.GetAll().AsNoTracking().Where(it => it.EtaxNo == eTaxNo).Select(x => x.WorkingFlag).FirstOrDefaultAsync();
            var workingJobType = (Workings)workingFlag;

            foreach (var item in details.Result)
            {
                // With DayOfKeepFile 30, a row started 31.5 days ago gives 31.5 > 30, so both
                // downloads are off. A row exactly 30 days old still gets the flags.
                if ((ZonedDateTimeHelper.Now - item.DateStart.Value).TotalDays > company.DayOfKeepFile)
                {
                    item.IsDowloadPdf = false;
                    item.IsDowloadXml = false;
                }
                else
                {
                    item.IsDowloadPdf = workingJobType.HasFlag(Workings.PDF);
                    item.IsDowloadXml = workingJobType.HasFlag(Workings.XML);
                }
            }
            return new ResponseMessage(details);
        }

        public async Task<ResponseMessage> GetTasks(string companyCode, MuiDataGridQueryOption request)
        {
            var limitDate = await companyRepository.GetDayRecordDisplayLimitAsync(companyCode);
            var tasks = await jobTaskV2Repository.GetTasks(companyCode, request, limitDate);
            return new ResponseMessage(tasks);
        }

        public async Task<Stream> GetJobDetailSummaryXlsL(string companyCode, string etaxNo, ReportQueryXlsx request)
        {
            var report = await jobTaskDetailV2Repository.GetJobDetailReportSummaryXlsx(companyCode, etaxNo, request);
            // A null report gives a null stream rather than an empty workbook.
            if (report == null) { return null; }

            var documents = documentRepository.GetDocuments();
            // Statuses are loaded into a list once, so every lookup in CreateXlsx runs in memory.
            var statuses = statusRepository.GetAll().AsNoTracking().ToList();

            return await CreateXlsx(report, documents, statuses);
        }

        public async Task<ResponseMessage> GetDailyJobTask(string companyCode, string productCode, string templateNo, string dateString, MuiDataGridQueryOption query)
        {
            var result = await jobTaskDetailV2Repository.GetJobTaskDetailsForDate(companyCode, productCode, templateNo, dateString, query);
            // These are (RefDocumentNo, DocumentType) pairs from successful Reference rows, each
            // pointing back at a base document.
            var refByDoc = result.Result.Where(it => it.DataType == "Reference" && it.StatusId == (int)JobStatus.Success).Select(it => new
            {
                it.RefDocumentNo,
                it.DocumentType,
            }).ToList();

            // Result is replaced by successful Base rows that no such pair matches on both number
            // and type. A base "A" of type "T" is dropped if a successful reference names "A" with
            // type "T".
            result.Result = result.Result.Where(it => it.DataType == "Base" && it.StatusId == (int)JobStatus.Success &&
                                !refByDoc.Any(r => r.RefDocumentNo == it.DocumentNo && r.DocumentType == it.DocumentType)).ToList();

            result.Result.ForEach(it =>
            {
                // For type "81" rows, Price, Vat and Total are negated in place, so a Price of 100
                // is returned as -100.
                if (it.DocumentType == "81")
                {
                    it.Price *= -1;
                    it.Vat *= -1;
                    it.Total *= -1;
                }
            });

            return new ResponseMessage(result);
        }

        /// <summary>
        /// Writes one "Datas" sheet with a bold, centered header in row 1 and one row per summary
        /// from row 2. Status ids become names by linear search. XML and PDF cells stay empty when
        /// no status matches, while the three delivery columns fall back to the
        /// DeliveryStatus.NoData name.
        /// </summary>
        private async Task<Stream> CreateXlsx(List<JobTaskDetailSummary> datas, List<Document> documents, List<Status> statuses)
        {
            using ExcelPackage pck = new ExcelPackage();
            var ws = pck.Workbook.Worksheets.Add("Datas");
            ws.TabColor = Color.Black;
            ws.DefaultRowHeight = 12;
            ws.Row(1).Height = 20;
            ws.Row(1).Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Row(1).Style.Font.Bold = true;
            ws.Cells[1, 1].Value = "DocumentNo";
            ws.Cells[1, 2].Value = "BuyerName";
            ws.Cells[1, 3].Value = "XmlStatus";
            ws.Cells[1, 4].Value = "PdfStatus";
            ws.Cells[1, 5].Value = "EmailDeliveryStatus";
            ws.Cells[1, 6].Value = "SmsDeliveryStatus";
            ws.Cells[1, 7].Value = "TransferRdStatus";

            var row = 2;
            foreach (var data in datas)
            {
                ws.Cells[row, 1].Value = data.DocumentNo;
                ws.Cells[row, 2].Value = data.BuyerName;
                ws.Cells[row, 3].Value = statuses.FirstOrDefault(c => c.StatusId == data.XmlStatus)?.StatusName;
                ws.Cells[row, 4].Value = statuses.FirstOrDefault(c => c.StatusId == data.PdfStatus)?.StatusName;
                ws.Cells[row, 5].Value = statuses.FirstOrDefault(c => c.StatusId == data.EmailDeliveryStatus)?.StatusName ?? DeliveryStatus.NoData.ToString();
                ws.Cells[row, 6].Value = statuses.FirstOrDefault(c => c.StatusId == data.SmsDeliveryStatus)?.StatusName ?? DeliveryStatus.NoData.ToString();
                ws.Cells[row, 7].Value = statuses.FirstOrDefault(c => c.StatusId == data.TransferRdStatus)?.StatusName ?? DeliveryStatus.NoData.ToString();
                row += 1;
            }


            // The stream wraps a byte array copied out of the package, so it stays readable after
            // the using disposes pck, and it starts at position 0.
            return new MemoryStream(pck.GetAsByteArray());
        }

        public async Task<ResponseMessage> GetLatestJobTaskDetailsByDocumentNo(string companyCode, DocumentSearchRequest request, CancellationToken cancellationToken)
        {

            var result = await jobTaskDetailV2Repository.GetLatestJobTaskDetailsByDocumentNo(companyCode, request);


            // Null and empty results both give a 412 with an empty message.
            if (result == null || result.Count == 0)
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.Error412_InvalidData, ""));


            return new ResponseMessage(result); 
        }

    }
}
