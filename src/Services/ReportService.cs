/*
 * Builds VAT and transaction reports for a company by combining repository and stored-procedure
 * results. The VAT summary path loads a report, its product and its company, then builds a file
 * name and checks that the record is recent enough. If asked, it renders an Excel sheet of the
 * successful jobs for that cycle day. Other methods pass grid requests straight through to
 * repositories or reshape stored-procedure results into chart models. The service holds no mutable
 * state of its own; everything comes from injected repositories.
 */
using AutoMapper;
using TKSLibrary;
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using ZonedDateTime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace valdaRia.Core.Application.Services
{
    public class ReportService : IReportService
    {
        private readonly IMapper mapper;
        private readonly IStoreProcedureRepository storeProcedureRepository;
        private readonly IReportRepository reportRepository;
        private readonly IDocumentRepository documentRepository;
        private readonly ICompanyRepository companyRepository;
        private readonly IOptionsSnapshot<AppSettings> appSettingsOptions;
        private readonly IJobTaskDetailRepository jobTaskDetailRepository;
        private readonly IProductRepository productRepository;
        private readonly IJobTaskDetailV2Repository jobTaskDetailV2Repository;

        private readonly IFileService fileService;

        private AppSettings AppSettings => appSettingsOptions.Value;

        public ReportService(IStoreProcedureRepository storeProcedureRepository,
            IDocumentRepository documentRepository,
            IReportRepository reportRepository,
            IMapper mapper,
            ICompanyRepository companyRepository,
            IOptionsSnapshot<AppSettings> appSettingsOptions,
            IJobTaskDetailRepository jobTaskDetailRepository,
            IProductRepository productRepository,
            IJobTaskDetailV2Repository jobTaskDetailV2Repository,            
            IFileService fileService)
        {
            this.storeProcedureRepository = storeProcedureRepository;
            this.documentRepository = documentRepository;
            this.reportRepository = reportRepository;
            this.mapper = mapper;
            this.companyRepository = companyRepository;
            this.appSettingsOptions = appSettingsOptions;
            this.jobTaskDetailRepository = jobTaskDetailRepository;
            this.productRepository = productRepository;
            this.jobTaskDetailV2Repository = jobTaskDetailV2Repository;
            this.fileService = fileService;
        }

        /// <summary>
        /// Pure pass-through: filtering, paging and the index lookup are all done by the repository
        /// from the grid adapter request.
        /// </summary>
        public Task<ListWithIndexOf<ReportVatDetail>> GetReportVatDetails(string companyCode, string jobOrderNo, SyncfusionDataAdapterRequest adapterRequest)
        {
            return reportRepository.GetReportVatDetail(companyCode, jobOrderNo, adapterRequest);
        }

        public Task<ListWithIndexOf<ReportVatSummary>> GetReportVatSummaries(string companyCode, SyncfusionDataAdapterRequest adapterRequest)
        {
            return reportRepository.GetReportVatSummaries(companyCode, adapterRequest);
        }

        /// <summary>
        /// Returns null in three cases: no VAT report for the job order, no matching product for
        /// its product code and template, or a report too old to download. The file is built only
        /// when includeFile is true, so list-style callers avoid the cost of generating the
        /// workbook.
        /// </summary>
        public async Task<ReportVatSummary> GetReportVatSummary(string companyCode, string jobOrderNo, bool includeFile = false)
        {
            // The company is used unconditionally below for the name format, symbol, display
            // window and workbook header, so it is expected to exist.
            var company = companyRepository.GetById(companyCode);

            var vatReport = await reportRepository.GetReportVatSummary(companyCode, jobOrderNo);
            if (vatReport is null) return null;

            var product = await productRepository.GetProductDetailByCompany(vatReport.ProductCode, companyCode, vatReport.TemplateNo);
            if (product is null) return null;

            // replace report name
            var reportFormat = product.ReportNameFormat ?? company.ReportNameFormat ?? "{{Type}}_Report_{{Date}}_{{ProductCode}}_{{TemplateNo}}";
            // Placeholders are replaced in a fixed sequence. A token the format does not contain
            // is left alone, and one that appears twice is replaced everywhere. With the default
            // format, product code P1 and template T2, the name becomes "Daily_Report_" plus the
            // cycle date as yyyyMMdd, then "_P1_T2".
            var reportName = reportFormat.Replace("{{Type}}", "Daily");
            reportName = reportName.Replace("{{CompanyName}}", company.CompanySymbol);
            reportName = reportName.Replace("{{Date}}", vatReport.DateCycle.ToString("yyyyMMdd", CultureInfoHelper.CultureInfoEN));
            reportName = reportName.Replace("{{ProductCode}}", product.ProductCode);
            reportName = reportName.Replace("{{TemplateNo}}", product.TemplateNo);

            // The report stays downloadable for DayOfRecordDisplay days after creation. With a
            // value of 7, a report created eight days ago fails the check and null is returned
            // even though it exists. With a value of 0, only a report whose creation time is not
            // yet in the past qualifies.
            var canDownload = vatReport.DateCreated.AddDays(company.DayOfRecordDisplay) >= ZonedDateTimeHelper.Now;
            if (!canDownload) return null;

            var report = mapper.Map<ReportVatSummary>(vatReport);
            if (includeFile)
            {
                // Path.GetFileName keeps only the last path segment, so a format containing
                // directory separators cannot leak a path into the download name.
                report.ReportFileName = Path.GetFileName(reportName);
                report.ReportFile = await GenerateVatReportAsync(company, vatReport);
            }

            return report;
        }

        /// <summary>
        /// Produces an in-memory .xlsx stream positioned at its start. The method is async only for
        /// the job query; all sheet building is synchronous.
        /// </summary>
        private async Task<Stream> GenerateVatReportAsync(Company company, ReportVat vatReport)
        {
            // This is the start of the next day, so with "<" below the whole cycle day is
            // included.
            var dateEnd = vatReport.DateCycle.AddDays(1);
            // Only jobs with Success status count, and they are ordered by creation time so the
            // running number in column 0 follows the order they were created.
            var jobs = await jobTaskDetailRepository.GetAll()
                .Where(w => w.CompanyCode == company.CompanyCode && w.ProductCode == vatReport.ProductCode && w.TemplateNo == vatReport.TemplateNo && w.DateCreated >= vatReport.DateCycle && w.DateCreated < dateEnd
                    && w.StatusId == (int)JobStatus.Success)
                .OrderBy(o => o.DateCreated)
                .ToListAsync();

            var workbook = new XSSFWorkbook();
            var dateCycle = vatReport.DateCycle.ToString("dd MMM yyyy", CultureInfoHelper.CultureInfoTH);
            var titleRow = "รายงานประจำวัน " + dateCycle;
            var companyName = company.CompanyName;

            var font = workbook.CreateFont();
            font.IsBold = true;
            var cellStyleFontBold = workbook.CreateCellStyle();
            cellStyleFontBold.Alignment = HorizontalAlignment.Center;
            cellStyleFontBold.SetFont(font);
            var cellStyleFontBoldRight = workbook.CreateCellStyle();
            cellStyleFontBoldRight.Alignment = HorizontalAlignment.Right;
            cellStyleFontBoldRight.SetFont(font);
            var cellStyleHeader = workbook.CreateCellStyle();
            cellStyleHeader.Alignment = HorizontalAlignment.Center;
            cellStyleHeader.SetFont(font);
            cellStyleHeader.BorderTop = BorderStyle.Medium;
            cellStyleHeader.BorderBottom = BorderStyle.Medium;
            var cellStyleRight = workbook.CreateCellStyle();
            cellStyleRight.Alignment = HorizontalAlignment.Right;
            var cellStyleCenter = workbook.CreateCellStyle();
            cellStyleCenter.Alignment = HorizontalAlignment.Center;

            // The nine column widths match the nine columns used by the title merges, the header
            // row and every data row. Columns 0 through 8 are sequence, document date, document
            // number, tax number, branch, buyer name, amount, VAT and total.
            var sheet = workbook.CreateSheet("Sheet1");
            sheet.SetColumnWidth(0, 2000);
            sheet.SetColumnWidth(1, 3600);
            sheet.SetColumnWidth(2, 6000);
            sheet.SetColumnWidth(3, 4000);
            sheet.SetColumnWidth(4, 3000);
            sheet.SetColumnWidth(5, 14000);
            sheet.SetColumnWidth(6, 4000);
            sheet.SetColumnWidth(7, 4000);
            sheet.SetColumnWidth(8, 4000);

            // Rows 0–4 are pre-filled with empty cells because the header code below uses
            // GetRow/GetCell, which would return null for cells never created. Row 3 stays blank
            // as a spacer.
            for (int r = 0; r < 5; r++)
            {
                sheet.CreateRow(r);
                for (int c = 0; c < 9; c++)
                    sheet.GetRow(r).CreateCell(c);
            }

            // The title and company rows span all nine columns. In row 2, the cycle label spans
            // columns 0–1, so its value is written to column 2.
            sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, 8));
            sheet.AddMergedRegion(new CellRangeAddress(1, 1, 0, 8));
            sheet.AddMergedRegion(new CellRangeAddress(2, 2, 0, 1));

            sheet.GetRow(0).GetCell(0).CellStyle = cellStyleFontBold;
            sheet.GetRow(0).GetCell(0).SetCellValue(titleRow);

            sheet.GetRow(1).GetCell(0).CellStyle = cellStyleFontBold;
            sheet.GetRow(1).GetCell(0).SetCellValue(companyName);

            sheet.GetRow(2).GetCell(0).CellStyle = cellStyleFontBoldRight;
            sheet.GetRow(2).GetCell(0).SetCellValue("รอบงาน");
            sheet.GetRow(2).GetCell(2).CellStyle = cellStyleFontBoldRight;
            sheet.GetRow(2).GetCell(2).SetCellValue(dateCycle);
            sheet.GetRow(2).GetCell(7).CellStyle = cellStyleFontBoldRight;
            sheet.GetRow(2).GetCell(7).SetCellValue("วันที่สร้าง");
            sheet.GetRow(2).GetCell(8).CellStyle = cellStyleFontBoldRight;
            // The generation date is the current time in the helper's zone, not the cycle date, so
            // regenerating the same report changes this cell.
            sheet.GetRow(2).GetCell(8).SetCellValue(ZonedDateTimeHelper.Now.ToString("dd MMM yyyy", CultureInfoHelper.CultureInfoTH));

            sheet.GetRow(4).GetCell(0).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(0).SetCellValue("ลำดับ");
            sheet.GetRow(4).GetCell(1).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(1).SetCellValue("วันที่เอกสาร");
            sheet.GetRow(4).GetCell(2).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(2).SetCellValue("เลขที่เอกสาร");
            sheet.GetRow(4).GetCell(3).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(3).SetCellValue("เลขที่ผู้เสียภาษี");
            sheet.GetRow(4).GetCell(4).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(4).SetCellValue("รหัสสาขา");
            sheet.GetRow(4).GetCell(5).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(5).SetCellValue("ชื่อผู้ซื้อ");
            sheet.GetRow(4).GetCell(6).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(6).SetCellValue("มูลค่า (บาท)");
            sheet.GetRow(4).GetCell(7).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(7).SetCellValue("จำนวนภาษี (บาท)");
            sheet.GetRow(4).GetCell(8).CellStyle = cellStyleHeader;
            sheet.GetRow(4).GetCell(8).SetCellValue("มูลค่ารวม (บาท)");

            // Data rows start right after the header row at index 4. The totals accumulate as
            // unrounded doubles, so the summary row is the rounded sum of the raw values, not of
            // the displayed N2 strings.
            int rowIndex = 5;
            double total = 0, totalVat = 0, totalTotal = 0;

            foreach (var job in jobs)
            {
                var date = job.DateDocument.ToString("dd MMM yyyy", CultureInfoHelper.CultureInfoTH);
                // The buyer tax value may hold a 13-digit tax number followed by a 5-digit branch
                // code. An 18-character value splits into 13 + 5. A 15-character value keeps its
                // first 13 characters and gets an empty branch. Anything of 13 characters or
                // fewer, or null, passes through unchanged.
                var taxNumber13 = job.BuyerTaxNo?.Length > 13 ? job.BuyerTaxNo.Substring(0, 13) : job.BuyerTaxNo;
                var branch = job.BuyerTaxNo?.Length == 18 ? job.BuyerTaxNo.Substring(13, 5) : string.Empty;
                var documentNo = job.DocumentNo;
                var buyerName = job.BuyerName;
                var price = Convert.ToDouble(job.Price);
                var vat = Convert.ToDouble(job.Vat);
                var totalAmt = Convert.ToDouble(job.Total);

                // rowIndex is incremented before the sequence number is computed. The first job
                // goes to row 5, rowIndex becomes 6, and the cell shows 6 − 5 = 1.
                var dataRow = sheet.CreateRow(rowIndex++);
                dataRow.CreateCell(0).CellStyle = cellStyleCenter;
                dataRow.GetCell(0).SetCellValue((rowIndex - 5).ToString());
                dataRow.CreateCell(1).CellStyle = cellStyleCenter;
                dataRow.GetCell(1).SetCellValue(date);
                dataRow.CreateCell(2).CellStyle = cellStyleCenter;
                dataRow.GetCell(2).SetCellValue(documentNo);
                dataRow.CreateCell(3).CellStyle = cellStyleCenter;
                dataRow.GetCell(3).SetCellValue(taxNumber13);
                dataRow.CreateCell(4).CellStyle = cellStyleCenter;
                dataRow.GetCell(4).SetCellValue(branch);
                dataRow.CreateCell(5).SetCellValue(buyerName);
                dataRow.CreateCell(6).CellStyle = cellStyleRight;
                // Amounts are written as formatted text ("N2" in the current culture), not numeric
                // cells, so the sheet cannot sum them without conversion.
                dataRow.GetCell(6).SetCellValue(price.ToString("N2"));
                dataRow.CreateCell(7).CellStyle = cellStyleRight;
                dataRow.GetCell(7).SetCellValue(vat.ToString("N2"));
                dataRow.CreateCell(8).CellStyle = cellStyleRight;
                dataRow.GetCell(8).SetCellValue(totalAmt.ToString("N2"));

                total += price;
                totalVat += vat;
                totalTotal += totalAmt;
            }

            // summary row
            var summaryRow = sheet.CreateRow(rowIndex);
            summaryRow.CreateCell(5).CellStyle = cellStyleRight;
            summaryRow.GetCell(5).SetCellValue("รวม");
            summaryRow.CreateCell(6).CellStyle = cellStyleRight;
            summaryRow.GetCell(6).SetCellValue(total.ToString("N2"));
            summaryRow.CreateCell(7).CellStyle = cellStyleRight;
            summaryRow.GetCell(7).SetCellValue(totalVat.ToString("N2"));
            summaryRow.CreateCell(8).CellStyle = cellStyleRight;
            summaryRow.GetCell(8).SetCellValue(totalTotal.ToString("N2"));

            var memory = new MemoryStream();
            // The second argument keeps the MemoryStream open after writing. The position is then
            // reset to 0 so the caller reads from the first byte. The caller owns and must dispose
            // the stream.
            workbook.Write(memory, true);
            workbook.Close();

            memory.Position = 0;
            return memory;
        }

        /// <summary>
        /// Returns one entry for every document type from the document repository, even when the
        /// stored procedure produced no rows for it; in that case Items is empty. Each item pairs a
        /// date-part value (X axis) with its count rendered as a string (Y axis).
        /// </summary>
        public List<TransactionReportModel> GetTransferReports(string companyCode, int interval, DateTime start, DateTime? end, string productCode)
        {
            var documents = documentRepository.GetDocuments();

            var summaries = storeProcedureRepository.TransactionSummary(companyCode, interval, start, end, productCode);

            var data = new List<TransactionReportModel>();
            foreach (var document in documents)
            {
                var transaction = new TransactionReportModel()
                {
                    Code = document.DocumentCode,
                    Symbol = document.DocumentSymbol,
                    Name = document.DocumentNameTh,
                    Items = summaries.Where(w => w.DocumentType == document.DocumentCode)
                        .Select(s => new TransactionReportItemModel
                        {
                            AxisX = s.DatePartValue,
                            AxisY = s.Count.ToString()
                        }).ToList()
                };
                data.Add(transaction);
            }

            return data;
        }

        public async Task<ResponseMessage> GetReportJobTaskDetailCount(string companyCode, [FromQuery] MuiDataGridQueryOption query)
        {
            // Paging, sorting and filtering come from the query options and are applied by the
            // repository; the result is only wrapped in a response envelope.
            var paginationResult = await jobTaskDetailV2Repository.GetReportJobTaskDetailCount(companyCode, query);
            return new ResponseMessage(paginationResult);
        }

        /// <summary>
        /// Reshapes one stored-procedure summary row into a chart model with three typed amounts.
        /// </summary>
        public JobSummaryReportModel JobSummaryByType(string companyCode, JobSummaryType summaryType, DateTime start, DateTime? end, string productCode)
        {
            var response = new JobSummaryReportModel();

            var summary = storeProcedureRepository.JobSummary(companyCode, summaryType, start, end, productCode);
            var amounts = new List<JobSummaryAmountReportModel>();

            response.TotalAmount = summary.TotalAmount;
            response.TotalByTime = summary.TotalByTime;
            // Percentage is the positive share of the total. For example, 30 positive out of 120
            // total gives 30 × 100 / 120 = 25. A zero total yields 0 rather than a division
            // result.
            response.Percentage = summary.TotalAmount > 0 ? (summary.TotalPositive * 100d) / summary.TotalAmount : 0;

            amounts.Add(new JobSummaryAmountReportModel { Type = 1, Value = summary.TotalWaiting });
            // Waiting is always type 1. Monthly and yearly summaries tag positive and negative as
            // 2 and 3; every other summary type uses 4 and 5. Clients therefore tell the period
            // granularity apart by these codes.
            amounts.Add(new JobSummaryAmountReportModel { Type = (summaryType == JobSummaryType.ByMonth || summaryType == JobSummaryType.ByYear) ? 2 : 4, Value = summary.TotalPositive });
            amounts.Add(new JobSummaryAmountReportModel { Type = (summaryType == JobSummaryType.ByMonth || summaryType == JobSummaryType.ByYear) ? 3 : 5, Value = summary.TotalNegative });
            response.Amounts = amounts.OrderBy(o => o.Type).ToList();

            return response;
        }
    }
}
