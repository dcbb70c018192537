/*
 * Serves a company's tax report data in two forms: paged grid results wrapped in ResponseMessage,
 * and Excel workbooks built with EPPlus and returned as in-memory streams. The grid methods pass
 * the query to the report repository and turn a null result into a data-not-found error. The main
 * workbook path starts in GetReportAsync, which loads the company and calls GetReportDataAsync.
 * That method fetches rows from a stored procedure and reshapes them: ordering, reference notes,
 * cancellation rows and sign flips. GetReportAsync then picks the BLS layout or the plain layout
 * from the company's BlsCompanyReport flag, and both layouts write a Summary sheet followed by one
 * sheet per seller tax number. A separate update method refreshes date documents for one e-tax
 * number and reports its outcome to Exceptionless rather than throwing.
 */
using System.Data.Common;
using System.Drawing;
using System.Globalization;
using System.Text;
using AutoMapper;
using LinqKit;
using OfficeOpenXml;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Constants;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;
using Exceptionless.Logging;

namespace valdaRia.Core.Application.Services
{
    /// <summary>
    /// Holds only injected collaborators and one constant, so an instance keeps no per-request
    /// state between calls.
    /// </summary>
    public class ReportV2Service : IReportV2Service
    {
        private readonly IReportV2Repository reportRepository;
        private readonly IStoreProcedureRepository storeProcedureRepository;
        private readonly IMapper mapper;
        private readonly ICompanyRepository companyRepository;
        private readonly ILocalizationService localizationService;
        private readonly IProductRepository productRepository;
        /// <summary>
        /// Upper bound on worksheet name length used by FormatSheetName. The branch suffix counts
        /// inside it, so the seller name gets what remains. Excel allows at most 31 characters in a
        /// sheet name.
        /// </summary>
        private const int LimitSheetSize = 30;

        public ReportV2Service(
            IReportV2Repository reportRepository,
            IStoreProcedureRepository storeProcedureRepository,
            IMapper mapper,
            ICompanyRepository companyRepository,
            ILocalizationService localizationService,
            IProductRepository productRepository
        )
        {
            // Dependencies are stored as given; the constructor makes no null checks.
            this.reportRepository = reportRepository;
            this.storeProcedureRepository = storeProcedureRepository;
            this.mapper = mapper;
            this.companyRepository = companyRepository;
            this.localizationService = localizationService;
            this.productRepository = productRepository;
        }

        /// <summary>
        /// รายงาน ภาษีขาย ทั้งหมด
        /// </summary>
        public async Task<ResponseMessage> GetReportVatSummaries(
            string companyCode,
            MuiDataGridQueryOption query
        )
        {
            // Paging, sorting and filtering come from the grid query. Only a null Result becomes
            // DataNotFound, so an empty but non-null Result is still returned as success.
            var items = await reportRepository.GetReportTax(companyCode, query);
            if (items.Result == null)
            {
                return new ResponseMessage(
                    new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DataNotFound, "")
                );
            }

            return new ResponseMessage(items);
        }

        /// <summary>
        /// รายงาน ภาษีขาย รายวัน
        /// </summary>
        public async Task<ResponseMessage> GetReportDailySummaries(
            string companyCode,
            MuiDataGridQueryOption query
        )
        {
            // Same null-Result rule as the tax summary grid: a wrapper with a null Result becomes
            // DataNotFound with an empty message.
            var items = await reportRepository.GetReportDailySummaries(companyCode, query);
            if (items.Result == null)
            {
                return new ResponseMessage(
                    new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DataNotFound, "")
                );
            }

            return new ResponseMessage(items);
        }

        /// <summary>
        /// รายงาน ภาษีขาย เอกสาร รายวัน
        /// </summary>
        public async Task<ResponseMessage> GetReportDateDocuments(
            string companyCode,
            MuiDataGridQueryOption query
        )
        {
            // Follows the same pattern; only a null Result on the returned wrapper is treated as
            // not found.
            var items = await reportRepository.GetReportDateDocuments(companyCode, query);
            if (items.Result == null)
            {
                return new ResponseMessage(
                    new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DataNotFound, "")
                );
            }

            return new ResponseMessage(items);
        }

        /// <summary>
        /// GetProductDailyReportDateDocuments
        /// </summary>
        public async Task<ResponseMessage> GetProductDailyReportDateDocuments(
            string companyCode,
            string productCode,
            string templateNo,
            string date
        )
        {
            // DateTime.TryParse uses the current culture. A string that fails to parse, or parses
            // to DateTime.MinValue, is rejected with a validation error before the repository is
            // called.
            if (!DateTime.TryParse(date, out DateTime queryDate) || queryDate == DateTime.MinValue)
            {
                return new ResponseMessage(
                    new ResponseMessage.ResponseErrorMessage(
                        HttpStatusCode.RequestValidateFailed,
                        $"Date is empty."
                    )
                );
            }

            var items =
                await reportRepository.GetProductDailyReportDateDocuments(
                    companyCode,
                    productCode,
                    templateNo,
                    queryDate
                );
            // Here the repository result itself is tested for null, unlike the grid methods, which
            // test its Result property.
            if (items == null)
            {
                return new ResponseMessage(
                    new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DataNotFound, "")
                );
            }
            return new ResponseMessage(items);
        }

        /// <summary>
        /// GetReportDailyDetails
        /// </summary>
        public async Task<ResponseMessage> GetReportDailyDetails(
            string companyCode,
            DateTime dateCycle,
            MuiDataGridQueryOption query
        )
        {
            // dateCycle is passed through unchanged; no range or MinValue check is made here.
            var items = await reportRepository.GetReportDailyDetails(companyCode, dateCycle, query);
            if (items.Result == null)
            {
                return new ResponseMessage(
                    new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DataNotFound, "")
                );
            }

            return new ResponseMessage(items);
        }

        /// <summary>
        /// รายงาน ภาษีขาย รายการ รายวัน
        /// </summary>
        public async Task<Stream> GetDailySummaryXlsL(
            string companyCode,
            ReportQueryXlsx request
        )
        {
            // The repository returns the full list for the request with no paging, and
            // CreateDailyXlsx writes each item as one worksheet row.
            var datas = await reportRepository.GetDailySummaryXlsL(companyCode, request);
            return CreateDailyXlsx(datas);
        }

        /// <summary>
        /// CreateDailyXlsx
        /// </summary>
        private static Stream CreateDailyXlsx(List<ReportVatSummaryV2> datas)
        {
            // The package is disposed when the method ends, so GetAsByteArray must run before
            // that. The returned MemoryStream wraps the serialized bytes and starts at position 0.
            using var package = new ExcelPackage();
            var workSheet = package.Workbook.Worksheets.Add("Datas");

            // Formatting
            workSheet.TabColor = Color.Black;
            // Row 1 is the bold, centred header; data rows begin at row 2 and keep the default
            // height of 12.
            workSheet.DefaultRowHeight = 12;
            workSheet.Row(1).Height = 20;
            workSheet.Row(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            workSheet.Row(1).Style.Font.Bold = true;

            // Header
            workSheet.Cells[1, 1].Value = "DateCreated";
            workSheet.Cells[1, 2].Value = "ProductName";
            workSheet.Cells[1, 3].Value = "TransactionQty";
            workSheet.Cells[1, 4].Value = "TotalPrice";
            workSheet.Cells[1, 5].Value = "TotalVat";
            workSheet.Cells[1, 6].Value = "TotalAmount";

            // Data
            var row = 2;

            foreach (var item in datas)
            {
                // Dates are stored as text in day-month-year form, so the sheet holds them as
                // strings, not date values. The numeric columns stay numbers and only get display
                // formats.
                workSheet.Cells[row, 1].Value = item.DateCreated.ToString("dd-MM-yyyy");
                workSheet.Cells[row, 2].Value = item.ProductName;
                workSheet.Cells[row, 3].Value = item.TransactionQty;
                // Quantities show thousands separators and no decimals, so 12345 displays as
                // 12,345.
                workSheet.Cells[row, 3].Style.Numberformat.Format = "#,##0";
                workSheet.Cells[row, 4].Value = item.TotalPrice;
                // Money columns show two decimals, so 1234.5 displays as 1,234.50.
                workSheet.Cells[row, 4].Style.Numberformat.Format = "#,##0.00";
                workSheet.Cells[row, 5].Value = item.TotalVat;
                workSheet.Cells[row, 5].Style.Numberformat.Format = "#,##0.00";
                workSheet.Cells[row, 6].Value = item.TotalAmount;
                workSheet.Cells[row, 6].Style.Numberformat.Format = "#,##0.00";
                row++;
            }

            return new MemoryStream(package.GetAsByteArray());
        }

        /// <summary>
        /// รายงาน ภาษีขาย รายการ รายเดือน
        /// </summary>
        public async Task<Stream> GetTaxSummaryXlsL(
            string companyCode,
            ReportQueryXlsx request
        )
        {
            // The repository list is written unpaged to a single sheet by CreateTaxXlsx.
            var datas = await reportRepository.GetTaxSummaryXlsL(companyCode, request);
            return CreateTaxXlsx(datas);
        }

        /// <summary>
        /// รายงาน ภาษีขาย รายการ
        /// </summary>
        private static Stream CreateTaxXlsx(List<ReportTaxViewModel> datas)
        {
            // Same layout rules as CreateDailyXlsx: one header row, then one row per item from row
            // 2, here across seven columns.
            using var package = new ExcelPackage();
            var workSheet = package.Workbook.Worksheets.Add("Datas");

            // Formatting
            workSheet.TabColor = Color.Black;
            workSheet.DefaultRowHeight = 12;
            workSheet.Row(1).Height = 20;
            workSheet.Row(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            workSheet.Row(1).Style.Font.Bold = true;

            // Header
            workSheet.Cells[1, 1].Value = "DocumentNo";
            workSheet.Cells[1, 2].Value = "DateDocument";
            workSheet.Cells[1, 3].Value = "BuyerName";
            workSheet.Cells[1, 4].Value = "BranchNo";
            workSheet.Cells[1, 5].Value = "Price";
            workSheet.Cells[1, 6].Value = "Vat";
            workSheet.Cells[1, 7].Value = "Total";

            // Data
            var row = 2;

            foreach (var item in datas)
            {
                workSheet.Cells[row, 1].Value = item.DocumentNo;
                // BranchNo is written as given, without the tax-number splitting the BLS and data
                // sheets perform.
                workSheet.Cells[row, 2].Value = item.DateDocument.ToString("dd-MM-yyyy");
                workSheet.Cells[row, 3].Value = item.BuyerName;
                workSheet.Cells[row, 4].Value = item.BranchNo;
                workSheet.Cells[row, 5].Value = item.Price;
                workSheet.Cells[row, 5].Style.Numberformat.Format = "#,##0.00";
                workSheet.Cells[row, 6].Value = item.Vat;
                workSheet.Cells[row, 6].Style.Numberformat.Format = "#,##0.00";
                workSheet.Cells[row, 7].Value = item.Total;
                workSheet.Cells[row, 7].Style.Numberformat.Format = "#,##0.00";
                row++;
            }

            return new MemoryStream(package.GetAsByteArray());
        }

        /// <summary>
        /// UpdateReportDateDocumentByETaxNo
        /// </summary>
        public async Task UpdateReportDateDocumentByETaxNo(string companyCode, string eTaxNo)
        {
            // These tags are attached to every event this method submits, so its events can be
            // filtered together.
            string[] logTags = new string[] { "ReportDateDocuments" };

            // Every exception is caught below, so callers never see a failure; outcomes reach only
            // Exceptionless.
            try
            {
                // Only a parseable, non-empty GUID reaches the stored procedure. The original
                // string, not the parsed Guid, is what gets passed on.
                if (Guid.TryParse(eTaxNo, out var guidValue) && guidValue != Guid.Empty)
                {
                    await storeProcedureRepository.UpdateReportDateDocumentByETaxNo(companyCode, eTaxNo);
                    // Success is recorded as a feature-usage event only after the update returns;
                    // if the update throws, this is skipped.
                    ExceptionlessClient.Default.CreateFeatureUsage(
                        $"UpdateReportDateDocumentByETaxNo - [SUCCESS] eTaxNo: {eTaxNo}"
                    ).AddTags(logTags).Submit();
                }
                else
                {
                    // Unparseable or all-zero GUIDs are logged as warnings, and no update is made.
                    string action = $"[SKIPPED] Invalid eTaxNo: {eTaxNo}";
                    UpdateReportDateDocumentLogHandler(
                        "UpdateReportDateDocumentByETaxNo",
                        action,
                        LogLevel.Warn,
                        logTags,
                        eTaxNo
                    );
                }
            }
            catch (DbException ex)
            {
                // Database errors are reported as warning logs, not as exception events. C#
                // requires this more specific catch to come before the general Exception catch.
                string action = $"[SKIPPED] DbException - {ex.Message}";
                UpdateReportDateDocumentLogHandler(
                    "UpdateReportDateDocumentByETaxNo",
                    action,
                    LogLevel.Warn,
                    logTags,
                    eTaxNo
                );
            }
            catch (Exception ex)
            {
                // Any other failure is submitted as an exception event with eTaxNo attached, then
                // dropped.
                ex.ToExceptionless()
                    .AddTags(logTags)
                    .AddObject(eTaxNo, "eTaxNo")
                    .Submit();
            }
        }

        // UpdateReportDateDocumentLogHandler
        private static void UpdateReportDateDocumentLogHandler(
            string source,
            string message,
            LogLevel level,
            string[] tags,
            string eTaxNo
        )
        {
            // Builds one Exceptionless log event from the given source, message and level, adds
            // eTaxNo as data plus the tags, and submits it.
            ExceptionlessClient.Default.CreateLog(source, message, level)
                .AddObject(eTaxNo, "eTaxNo")
                .AddTags(tags)
                .Submit();
        }

        /// <summary>
        /// Generate BLS Excel Report sheet (Company)
        /// </summary>
        private Stream CreateReportBlsXlsx(
            List<ReportDto> data,
            string fileType,
            DateTime startDate,
            DateTime endDate,
            string topicName
        )
        {
            // Sheet order is fixed: Summary first, then one sheet per seller tax number, in the
            // order each number first appears in data.
            using var excel = new ExcelPackage();

            //  Document Summary sheet
            CreateReportBlsSummarySheet(excel.Workbook.Worksheets.Add("Summary"), data, startDate, endDate, topicName);

            // Document Data sheets
            data.GroupBy(g => g.SellerTaxNo).ForEach(f =>
            {
                // The seller name comes from the group's first row; names on later rows of the
                // same tax number are not read.
                var sellerName = f.First().SellerName;
                var sheetName = FormatSheetName(sellerName, f.Key);
                var xlWorkSheet = excel.Workbook.Worksheets.Add(sheetName);
                // fileType here carries the topic chosen by GetReportAsync ("Daily Report" or
                // "Output Tax Report"), which the company sheet writes into A1.
                CreateReportBlsCompanySheet(xlWorkSheet, f.ToList(), sellerName, f.Key, fileType, startDate, endDate);
            });

            return new MemoryStream(excel.GetAsByteArray());
        }

        /// <summary>
        /// BLS Summary Sheet
        /// </summary>
        private static void CreateReportBlsSummarySheet(
            ExcelWorksheet workSheet,
            List<ReportDto> data,
            DateTime startDate,
            DateTime endDate,
            string topicName
        )
        {
            // Formatting
            workSheet.TabColor = Color.Black;
            // Columns A to E hold the company, the branch and three amounts. Text columns are left
            // aligned and amount columns right aligned.
            workSheet.DefaultRowHeight = 15;
            workSheet.Column(1).Width = 24;
            workSheet.Column(2).Width = 16;
            workSheet.Column(3).Width = 18;
            workSheet.Column(4).Width = 18;
            workSheet.Column(5).Width = 18;

            workSheet.Column(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
            workSheet.Column(2).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
            workSheet.Column(3).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            workSheet.Column(4).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            workSheet.Column(5).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;

            // Header
            workSheet.Row(5).Style.Font.Bold = true;

            // Row 2 holds the topic built by GetReportAsync, row 3 the period, and row 5 the table
            // header; data starts at row 6.
            workSheet.Cells[2, 1].Value = topicName;

            // The label is written first, and each branch below appends the period to the cell's
            // current value.
            workSheet.Cells[3, 1].Value = "เดือน ";
            // Three cases are checked in order: different years, then the same year with different
            // months, then a single month. th-TH formatting uses the Thai Buddhist calendar, so
            // 2024 prints as 2567. For example, Nov 2023 to Feb 2024 shows both month names with
            // 2566 and 2567, while Jan to Mar 2024 shows two month names and 2567 once.
            if (startDate.Year != endDate.Year)
            {
                var startMonthName = startDate.ToString("MMMM", CultureInfo.GetCultureInfo("th-TH"));
                var startYear = startDate.ToString("yyyy", CultureInfo.GetCultureInfo("th-TH"));
                var endMonthName = endDate.ToString("MMMM", CultureInfo.GetCultureInfo("th-TH"));
                var endYear = endDate.ToString("yyyy", CultureInfo.GetCultureInfo("th-TH"));
                workSheet.Cells[3, 1].Value = workSheet.Cells[3, 1].Value + $"{startMonthName} {startYear} - {endMonthName} {endYear}";
            }
            else if (startDate.Month != endDate.Month)
            {
                var startMonthName = startDate.ToString("MMMM", CultureInfo.GetCultureInfo("th-TH"));
                var endMonthName = endDate.ToString("MMMM", CultureInfo.GetCultureInfo("th-TH"));
                var endYear = endDate.ToString("yyyy", CultureInfo.GetCultureInfo("th-TH"));
                workSheet.Cells[3, 1].Value = workSheet.Cells[3, 1].Value + $"{startMonthName} - {endMonthName} {endYear}";
            }
            else
            {
                // Same month and year: only the end date's month and year are shown, and day
                // values are never printed.
                var endMonthName = endDate.ToString("MMMM", CultureInfo.GetCultureInfo("th-TH"));
                var endYear = endDate.ToString("yyyy", CultureInfo.GetCultureInfo("th-TH"));
                workSheet.Cells[3, 1].Value = workSheet.Cells[3, 1].Value + endMonthName + " " + endYear;
            }

            workSheet.Cells[5, 1].Value = "CompanyName";
            workSheet.Cells[5, 2].Value = "BranchNo";
            workSheet.Cells[5, 3].Value = "Price";
            workSheet.Cells[5, 4].Value = "Vat";
            workSheet.Cells[5, 5].Value = "Total";

            var row = 6;
            // The branch is taken from the seller tax number after its first 13 characters, at
            // most 5 of them. For example, the 18-character 123456789012300001 gives 00001, while
            // a 13-character number gives an empty branch. Rows are then summed per tax number,
            // keeping the first row's name and branch. No status filter applies, so zeroed
            // cancelled rows and negated rows from GetReportDataAsync count as they stand.
            var resultData = data
                .Select(it => new
                {
                    TaxId = it.SellerTaxNo,
                    Name = it.SellerName,
                    BranchNo = it.SellerTaxNo.Length > 13 ? it.SellerTaxNo.Substring(13, Math.Min(5, it.SellerTaxNo.Length - 13)) : "",
                    Price = it.Price,
                    Vat = it.Vat,
                    Total = it.Total,
                })
                .GroupBy(it => it.TaxId)
                .Select(g => new
                {
                    TaxId = g.Key,
                    Name = g.First().Name,
                    BranchNo = g.First().BranchNo,
                    Price = g.Sum(it => it.Price),
                    Vat = g.Sum(it => it.Vat),
                    Total = g.Sum(it => it.Total)
                }).ToList();

            // Tax numbers are already unique after grouping, so each summary is written once, in
            // group order.
            foreach (var taxId in resultData.Select(it => it.TaxId).Distinct())
            {
                var summary = resultData.FirstOrDefault(it => it.TaxId == taxId);

                workSheet.Cells[row, 1].Value = summary.Name;
                workSheet.Cells[row, 2].Value = summary.BranchNo;
                workSheet.Cells[row, 3].Value = summary.Price;
                workSheet.Cells[row, 4].Value = summary.Vat;
                workSheet.Cells[row, 5].Value = summary.Total;

                // formatting
                workSheet.Cells[row, 3].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";
                workSheet.Cells[row, 4].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";
                workSheet.Cells[row, 5].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";

                row++;
            }

            // Add border to table
            var totalBorder = workSheet.Cells[$"A5:E{row - 1}"];
            totalBorder.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            totalBorder.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            totalBorder.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            totalBorder.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

            // count table
            workSheet.Cells[row, 2].Value = "รวม";
            // Totals are live Excel formulas, so edits in the sheet update them. For example,
            // three data rows put the totals in row 9, summing C6:C8.
            workSheet.Cells[row, 3].Formula = $"SUM(C6:C{row - 1})";
            workSheet.Cells[row, 4].Formula = $"SUM(D6:D{row - 1})";
            workSheet.Cells[row, 5].Formula = $"SUM(E6:E{row - 1})";

            // formatting
            workSheet.Cells[row, 3].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";
            workSheet.Cells[row, 4].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";
            workSheet.Cells[row, 5].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";

            // formatting
            workSheet.Cells[row, 3].Style.Font.Bold = true;
            workSheet.Cells[row, 4].Style.Font.Bold = true;
            workSheet.Cells[row, 5].Style.Font.Bold = true;

            // A double bottom border under the three total cells marks the grand total.
            workSheet.Cells[$"C{row}:E{row}"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Double;
        }

        /// <summary>
        /// BLS each Company Sheet
        /// </summary>
        private void CreateReportBlsCompanySheet(
            ExcelWorksheet workSheet,
            List<ReportDto> data,
            string companyName,
            string companyTaxId,
            string fileType,
            DateTime startDate,
            DateTime endDate
        )
        {
            // Formatting
            workSheet.TabColor = Color.Black;
            // Columns H to J hold the three amounts at width 16.5, and columns A to D are centred.
            workSheet.DefaultRowHeight = 15;
            workSheet.Column(2).Width = 16;
            workSheet.Column(3).Width = 18;
            workSheet.Column(4).Width = 20;
            workSheet.Column(5).Width = 20;
            workSheet.Column(6).Width = 15;
            workSheet.Column(7).Width = 30;
            for (int i = 0; i < 3; i++)
                workSheet.Column(8 + i).Width = 16.5;

            workSheet.Column(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            workSheet.Column(2).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            workSheet.Column(3).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            workSheet.Column(4).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

            // Merger
            workSheet.Cells[1, 1, 1, 10].Merge = true;
            workSheet.Cells[2, 1, 2, 10].Merge = true;
            workSheet.Cells[3, 1, 3, 2].Merge = true;
            workSheet.Cells[4, 1, 4, 2].Merge = true;

            // Alignment
            workSheet.Row(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            workSheet.Row(2).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            workSheet.Cells[3, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
            workSheet.Cells[4, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
            workSheet.Cells[4, 7].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            workSheet.Cells[4, 8].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            workSheet.Cells[4, 9].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            workSheet.Cells[4, 10].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

            // Formatting
            workSheet.Row(1).Style.Font.Bold = true;
            workSheet.Row(2).Style.Font.Bold = true;
            workSheet.Cells[3, 1].Style.Font.Bold = true;
            workSheet.Cells[4, 1].Style.Font.Bold = true;
            workSheet.Cells[4, 7].Style.Font.Bold = true;
            workSheet.Cells[4, 9].Style.Font.Bold = true;

            workSheet.Cells[1, 1].Value = fileType;
            workSheet.Cells[2, 1].Value = companyName;
            workSheet.Cells[3, 1].Value = "Taxpayer Identification No.";
            // The first 13 characters of the seller tax number form the ID and anything after them
            // the branch, so an 18-character number gives a 5-character branch. A number of 13 or
            // fewer characters is shown whole, with an empty branch.
            workSheet.Cells[3, 3].Value = companyTaxId.Length >= 13 ? companyTaxId.Substring(0, 13) : companyTaxId;
            workSheet.Cells[4, 1].Value = "Branch";
            workSheet.Cells[4, 3].Value = companyTaxId.Length > 13 ? companyTaxId.Substring(13, companyTaxId.Length - 13) : "";

            // A one-day report shows a Date label and value in I4:J4; any longer range puts month
            // and year in G4:J4. Month names use the current culture: Jan to Mar 2024 gives "Jan -
            // Mar" and "2024", and Dec 2023 to Jan 2024 gives "Dec - Jan" and "2023 - 2024".
            if (startDate.Date == endDate.Date)
            {
                workSheet.Cells[4, 9].Value = "Date";
                workSheet.Cells[4, 10].Value = $"{startDate:dd-MMM-yyyy}";
            }
            else
            {
                workSheet.Cells[4, 7].Value = "Tax month";
                workSheet.Cells[4, 8].Value = (startDate.Month == endDate.Month) ? startDate.ToString("MMM") : $"{startDate:MMM} - {endDate:MMM}";
                workSheet.Cells[4, 9].Value = "Year";
                workSheet.Cells[4, 10].Value = (startDate.Year == endDate.Year) ? startDate.ToString("yyyy") : $"{startDate:yyyy} - {endDate:yyyy}";
            }

            // Header
            workSheet.Row(6).Style.Font.Bold = true;
            workSheet.Cells[6, 1].Value = "No";
            workSheet.Cells[6, 2].Value = "DateDocument";
            workSheet.Cells[6, 3].Value = "DocumentNo";
            workSheet.Cells[6, 4].Value = "DocumentType";
            workSheet.Cells[6, 5].Value = "BuyerTaxNo";
            workSheet.Cells[6, 6].Value = "BranchNo";
            workSheet.Cells[6, 7].Value = "BuyerName";
            workSheet.Cells[6, 8].Value = "Price";
            workSheet.Cells[6, 9].Value = "Vat";
            workSheet.Cells[6, 10].Value = "Total";
            workSheet.Cells[6, 11].Value = "Note";

            var row = 7;
            var no = 1;
            foreach (var item in data)
            {
                workSheet.Cells[row, 1].Value = no;
                workSheet.Cells[row, 2].Value = item.DateDocument.ToString("dd-MMM-yyyy");
                workSheet.Cells[row, 3].Value = item.DocumentNo;
                workSheet.Cells[row, 4].Value = DocumentTypeHelper.GetDocumentNameByType(item.DocumentType);
                // A buyer number of 18 or more characters, spaces trimmed, is split into its last 5
                // characters as the branch and the rest as the tax ID. Shorter or null numbers go
                // whole into the tax ID column and leave the branch empty.
                if (item.BuyerTaxNo?.Trim().Length >= 18)
                {
                    string taxId = item.BuyerTaxNo.Trim().Substring(0, item.BuyerTaxNo.Trim().Length - 5);
                    workSheet.Cells[row, 5].Value = taxId;

                    string branchId = item.BuyerTaxNo.Trim().Substring(item.BuyerTaxNo.Trim().Length - 5);
                    workSheet.Cells[row, 6].Value = branchId;
                }
                else
                {
                    workSheet.Cells[row, 5].Value = item.BuyerTaxNo;
                }
                workSheet.Cells[row, 7].Value = item.BuyerName;
                // Amounts pass through FormatTaxValue, so rows with Canceled status show zero
                // whatever amounts they carry.
                workSheet.Cells[row, 8].Value = FormatTaxValue(item, d => d.Price);
                workSheet.Cells[row, 8].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";
                workSheet.Cells[row, 9].Value = FormatTaxValue(item, d => d.Vat);
                workSheet.Cells[row, 9].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";
                workSheet.Cells[row, 10].Value = FormatTaxValue(item, d => d.Total);
                workSheet.Cells[row, 10].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";
                workSheet.Cells[row, 11].Value = item.Note;
                row++;
                no++;
            }

            // count table
            workSheet.Cells[row, 7].Style.Font.Bold = true;
            workSheet.Cells[row, 7].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            workSheet.Row(row).Height = 20;
            workSheet.Cells[row, 7].Value = "Total";

            workSheet.Cells[row, 8].Formula = $"SUM(H7:H{row - 1})";
            workSheet.Cells[row, 9].Formula = $"SUM(I7:I{row - 1})";
            workSheet.Cells[row, 10].Formula = $"SUM(J7:J{row - 1})";
            for (int i = 8; i <= 10; i++)
                workSheet.Cells[row, i].Style.Numberformat.Format = "#,##0.00_);(#,##0.00)";
        }

        /// <summary>
        /// formatting turnover tax value
        /// </summary>
        private static decimal FormatTaxValue(ReportDto d, Func<ReportDto, decimal> prop)
        {
            // Only the Canceled status maps to zero; every other status returns the selected
            // property unchanged.
            if (d.StatusId == (int)JobStatus.Canceled) return decimal.Zero;
            else return prop(d);
        }

        /// <summary>
        /// GetReportBls - Get Report Sales data
        /// </summary>
        public async Task<FileResult> GetReportAsync(
            string companyCode,
            DateTime dateStart,
            DateTime dateEnd,
            List<string>? productCodes = null,
            List<string>? documentFilter = null,
            string? templateNo = null
        )
        {
            // A missing company yields a FileResult with nothing set, not an error.
            var company = await companyRepository.GetByCompanyCode(companyCode);
            if (company == null)
            {
                return new FileResult();
            }
            // This flag decides both the workbook layout and the file-name pattern, and
            // GetReportDataAsync reads the same flag to decide how cancellations appear.
            var blsCustom = company.EnabledFeatures.HasFlag(EnabledFeatures.BlsCompanyReport);

            // Rows are fetched before the layout is chosen, so both layouts receive the same
            // shaped data.
            var reports = await GetReportDataAsync(company, dateStart, dateEnd, productCodes, documentFilter, templateNo);

            var sbFileName = new StringBuilder();
            sbFileName.Append("VAT_SALE");

            Stream? memoryStream = null;
            if (blsCustom)
            {
                var sbTopicName = new StringBuilder();
                sbTopicName.Append("รายงานภาษีขาย");

                // Products are looked up only when codes were given, and they are used only for
                // their group names in the file name and topic.
                var products = productCodes?.Any() == true
                    ? await productRepository.GetByCodeAsync(productCodes)
                    : new List<Product>();

                if (documentFilter?.Any() == true)
                {
                    // Only a single-type filter changes the names, and type T03 is left out even
                    // then. With several types the names stay generic.
                    if (documentFilter.Count == 1)
                    {
                        var docType = documentFilter.First();
                        if (docType != "T03")
                        {
                            sbFileName.Append($"_{DocumentTypeHelper.GetInitialDocumentNameByType(documentFilter.First())}");
                            sbTopicName.Append($"-{DocumentTypeHelper.GetThaiDocumentNameByType(documentFilter.First())} ");
                        }
                    }
                }

                sbFileName.Append("_Report");
                // If all looked-up products share one group name, it is appended to both names,
                // giving a file such as VAT_SALE_<initial>_Report_<group>.xlsx. With no products
                // the distinct count is 0, so nothing is added.
                if (products?.Select(p => p.ProductGroupName).Distinct().Count() == 1)
                {
                    var productName = products.Select(p => p.ProductGroupName).First();
                    sbFileName.Append($"_{productName}");
                    sbTopicName.Append($"_{productName}");
                }

                // The topic becomes cell A1 of every company sheet: a one-day range makes a daily
                // report, and any longer range an output tax report.
                var topic = dateStart.Date == dateEnd.Date ? "Daily Report" : "Output Tax Report";
                memoryStream = CreateReportBlsXlsx(reports, topic, dateStart, dateEnd, sbTopicName.ToString());
            }
            else
            {
                // In this layout the type initial comes after "_Report", and the end month and
                // year close the name. For example, an end date in March 2024 under an English
                // culture gives VAT_SALE_Report_March2024.xlsx, because the format uses the
                // current culture.
                sbFileName.Append("_Report");
                if (documentFilter?.Any() == true)
                {
                    if (documentFilter.Count == 1)
                    {
                        sbFileName.Append($"_{DocumentTypeHelper.GetInitialDocumentNameByType(documentFilter.First())}");
                    }
                }
                sbFileName.Append($"_{dateEnd:MMMMyyyy}");
                memoryStream = CreateReportXlsx(reports);
            }
            sbFileName.Append(".xlsx");

            return new FileResult
            {
                FileName = sbFileName.ToString(),
                File = memoryStream
            };
        }

        /// <summary>
        /// GetReportBlsData
        /// </summary>
        public async Task<List<ReportDto>> GetReportDataAsync(
            Company company,
            DateTime dateStart,
            DateTime dateEnd,
            List<string>? productCodes = null,
            List<string>? documentTypes = null,
            string? templateNo = null
        )
        {
            // Join list of codes into a single comma-separated string or null
            string? joinedCodes = productCodes == null || !productCodes.Any()
                ? null
                : string.Join(",", productCodes);

            // Same rule as for product codes: a null or empty list becomes null, and otherwise
            // ["80","81"] becomes "80,81".
            string? joinedTypes = documentTypes == null || !documentTypes.Any()
                ? null
                : string.Join(",", documentTypes);

            // The stored procedure receives the comma-joined strings, with null passed wherever
            // the list was null or empty.
            var reportJobTaskDailys =
                await storeProcedureRepository.DataGridDailyReport(
                    company.CompanyCode,
                    joinedCodes,
                    dateStart,
                    dateEnd,
                    templateNo,
                    documentTypes: joinedTypes
                );

            // A null or empty result short-circuits to an empty list, so both layouts then produce
            // a workbook holding just the Summary sheet.
            if (reportJobTaskDailys == null || reportJobTaskDailys.Count == 0)
            {
                return new List<ReportDto>();
            }

            // AutoMapper turns the stored-procedure rows into ReportDto objects, and every later
            // step mutates these same objects in place.
            var reports = mapper.Map<List<ReportDto>>(reportJobTaskDailys);

            var blsCustom = company.EnabledFeatures.HasFlag(EnabledFeatures.BlsCompanyReport);

            // Only rows with DataType "Base" are listed. They are sorted by document date,
            // creation date and number, then numbered from 1 into Ordering, which drives the final
            // sort. For example, three base rows get Ordering 1, 2 and 3.
            var result = reports
                .Where(it => it.DataType == "Base")
                .OrderBy(o => o.DateDocument)
                .ThenBy(t => t.DateCreated)
                .ThenBy(t => t.DocumentNo)
                .Select((s, i) =>
                {
                    s.Ordering = i + 1;
                    return s;
                })
                .ToList();

            // Separate out ref-based logic to avoid query modification inside loop
            var referenceData = reports.Where(it => it.DataType == "Reference").ToList();

            // Each base row is left-joined to reference rows whose DocumentNo equals its
            // RefDocumentNo, and a base row with no match is paired with null. A base row matching
            // k reference rows appears k times in resultData as the same object.
            var resultData = result
                .GroupJoin(referenceData,
                    g => g.RefDocumentNo,
                    r => r.DocumentNo,
                    (baseGroup, refGroup) => new { baseGroup, refGroup })
                .SelectMany(it => it.refGroup.DefaultIfEmpty(), (it, r) => new { it.baseGroup, r })
                .Select(it =>
                {
                    // Notes are written only for non-cancelled rows that cite a reference number.
                    // The matched reference row, when present, supplies the number and date shown
                    // in the note.
                    if (!string.IsNullOrWhiteSpace(it.baseGroup.RefDocumentNo) && it.baseGroup.StatusId != (int)JobStatus.Canceled)
                    {
                        it.baseGroup.Note = GenerateBlsReferenceNote(it.baseGroup, it.r);
                    }
                    return it.baseGroup;
                })
                .ToList();

            if (blsCustom)
            {
                // For each non-cancelled base row citing a reference of the same DocumentType, a
                // copy of that reference row is added with the base row's amounts negated; base
                // Price 100 gives a copy with Price -100. The copy takes the base row's Ordering
                // with SubOrdering 1. The descending SubOrdering sort therefore places it beside
                // that base row, ahead of rows with lower SubOrdering.
                var cancelReportDatas = resultData
                    .Where(w => !string.IsNullOrWhiteSpace(w.RefDocumentNo) && w.StatusId != (int)JobStatus.Canceled)
                    .Join(
                        referenceData,
                        b => new { b.RefDocumentNo, b.DocumentType },
                        r => new { RefDocumentNo = r.DocumentNo, r.DocumentType },
                        (b, r) =>
                        {
                            var cancelRow = r.Clone();
                            cancelRow.Price = b.Price * -1;
                            cancelRow.Vat = b.Vat * -1;
                            cancelRow.Total = b.Total * -1;
                            cancelRow.Ordering = b.Ordering;
                            cancelRow.SubOrdering = 1;
                            cancelRow.Note = "ยกเลิก";
                            return cancelRow;
                        })
                    .ToList();
                resultData.AddRange(cancelReportDatas);
            }
            else
            {
                // set cancel report to zero but same document number
                foreach (var report in resultData
                    .Where(w => referenceData.Any(
                        a => a.RefDocumentNo == w.DocumentNo &&
                        a.DocumentType == w.DocumentType)))
                {
                    // A row qualifies when some reference row has a RefDocumentNo equal to its
                    // DocumentNo and the same DocumentType. Matched rows stay listed, but with
                    // zero amounts and the cancellation note.
                    report.Price = decimal.Zero;
                    report.Vat = decimal.Zero;
                    report.Total = decimal.Zero;
                    report.Note = "ยกเลิก";
                }
            }

            // unless the report holds only 81, invert 81 values with -1
            if (!(documentTypes?.Count == 1 && documentTypes.Contains("81")))
            {
                // The flip covers every type 81 row in resultData, cancellation copies included,
                // so a Price of 50 becomes -50. A filter of exactly ["81"] skips the flip and
                // keeps stored signs; any other filter, or none, applies it.
                resultData.Where(w => w.DocumentType == "81")
                .ForEach(f =>
                {
                    f.Price *= -1;
                    f.Vat *= -1;
                    f.Total *= -1;
                });
            }

            // Check status 9990 and set values to zero and ยกเลิกโดย  + DisplayName @note
            resultData.Where(w => w.StatusId == (int)JobStatus.Canceled)
            .ForEach(s =>
            {
                // This step runs after all the others, so for cancelled rows it overrides any sign
                // flip and replaces the note. A null DisplayName leaves just the prefix text.
                s.Price = decimal.Zero;
                s.Vat = decimal.Zero;
                s.Total = decimal.Zero;
                s.Note = "ยกเลิกโดย " + s.DisplayName;
            });

            // Each base row and its cancellation copy are kept together by Ordering. The date,
            // creation and number keys only break ties among rows sharing both Ordering and
            // SubOrdering.
            return resultData
                .OrderBy(t => t.Ordering)
                .ThenByDescending(t => t.SubOrdering)
                .ThenBy(o => o.DateDocument)
                .ThenBy(t => t.DateCreated)
                .ThenBy(t => t.DocumentNo)
                .ToList();
        }

        /// <summary>
        /// GetReportXlsx
        /// </summary>
        public Stream CreateReportXlsx(List<ReportDto> reports)
        {
            // In the plain layout the Summary sheet comes first, then one data sheet per seller
            // tax number; the worksheet variable is reused for each new sheet.
            using var excel = new ExcelPackage();
            var worksheet = excel.Workbook.Worksheets.Add("Summary");
            // Summary sheet
            CreateSummarySheet(reports, worksheet);

            // Document Data sheets
            reports
            .GroupBy(g => g.SellerTaxNo)
            .ForEach(f =>
            {
                var sellerName = f.First().SellerName;
                var sheetName = FormatSheetName(sellerName, f.Key);
                worksheet = excel.Workbook.Worksheets.Add(sheetName);

                CreateDataSheet(f.ToList(), worksheet);
            });

            return new MemoryStream(excel.GetAsByteArray());
        }

        private string FormatSheetName(string sellerName, string sellerTaxNo)
        {
            // The branch suffix is " - " plus every character after the first 13, and the seller
            // name is cut so name plus suffix fits LimitSheetSize. An 18-character number gives "
            // - 00001" (8 characters), leaving 22, so a 40-character name is cut to 22 and the
            // result is 30 characters. A 13-character number gives no suffix and allows up to 30
            // name characters.
            var branchSuffix = sellerTaxNo.Length > 13
                                        ? " - " + sellerTaxNo.Substring(13, sellerTaxNo.Length - 13)
                                        : string.Empty;

            int limit = LimitSheetSize - branchSuffix.Length;
            // Check the length of sellerName
            if (sellerName.Length > limit)
            {
                sellerName = sellerName.Substring(0, limit);
            }

            return sellerName + branchSuffix;
        }

        /// <summary>
        /// CreateDataSheet
        /// </summary>
        public static void CreateDataSheet(List<ReportDto> reports, ExcelWorksheet worksheet)
        {
            // The sheet has eleven columns; column A is narrow for the running number and column K
            // wide for notes.
            worksheet.DefaultRowHeight = 15;
            worksheet.Column(1).Width = 4;
            worksheet.Column(2).Width = 16;
            worksheet.Column(3).Width = 16;
            worksheet.Column(4).Width = 16;
            worksheet.Column(5).Width = 20;
            worksheet.Column(6).Width = 18;
            worksheet.Column(7).Width = 18;
            worksheet.Column(8).Width = 18;
            worksheet.Column(9).Width = 18;
            worksheet.Column(10).Width = 18;
            worksheet.Column(11).Width = 30;

            // Header
            worksheet.Row(1).Style.Font.Bold = true;
            var range = worksheet.Cells[1, 1, 1, 11];
            range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);

            worksheet.Cells[1, 1].Value = "No";
            worksheet.Cells[1, 2].Value = "Issued Date";
            worksheet.Cells[1, 3].Value = "Document No";
            worksheet.Cells[1, 4].Value = "Type";
            worksheet.Cells[1, 5].Value = "Customer Tax No";
            worksheet.Cells[1, 6].Value = "Branch No";
            worksheet.Cells[1, 7].Value = "Customer Name";
            worksheet.Cells[1, 8].Value = "Price";
            worksheet.Cells[1, 9].Value = "Vat";
            worksheet.Cells[1, 10].Value = "Total";
            worksheet.Cells[1, 11].Value = "Note";

            var row = 2;
            foreach (var item in reports)
            {
                // The running number is derived from the row, so row 2 shows 1, and it restarts on
                // every seller sheet.
                worksheet.Cells[row, 1].Value = row - 1;
                // Dates are stored as text such as "05 Mar 2024", formatted in the current
                // culture.
                worksheet.Cells[row, 2].Value = item.DateDocument.ToString("dd MMM yyyy");
                worksheet.Cells[row, 3].Value = item.DocumentNo;
                worksheet.Cells[row, 4].Value = DocumentTypeHelper.GetDocumentNameByType(item.DocumentType);
                // For example, "123456789012300002 " trims to 18 characters and splits into
                // 1234567890123 and 00002.
                if (item.BuyerTaxNo?.Trim().Length >= 18)
                {
                    string taxId = item.BuyerTaxNo.Trim().Substring(0, item.BuyerTaxNo.Trim().Length - 5);
                    worksheet.Cells[row, 5].Value = taxId;

                    string branchId = item.BuyerTaxNo.Trim().Substring(item.BuyerTaxNo.Trim().Length - 5);
                    worksheet.Cells[row, 6].Value = branchId;
                }
                else
                {
                    worksheet.Cells[row, 5].Value = item.BuyerTaxNo;
                }
                worksheet.Cells[row, 7].Value = item.BuyerName;
                // Amounts are written as GetReportDataAsync shaped them, without FormatTaxValue;
                // cancelled rows were already zeroed there.
                worksheet.Cells[row, 8].Value = item.Price;
                worksheet.Cells[row, 9].Value = item.Vat;
                worksheet.Cells[row, 10].Value = item.Total;
                worksheet.Cells[row, 11].Value = item.Note;
                worksheet.Cells[row, 1, row, 2].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                worksheet.Cells[row, 4].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                row++;
            }
            // number format
            worksheet.Cells[2, 8, row, 8].Style.Numberformat.Format = "#,##0.00";
            worksheet.Cells[2, 9, row, 9].Style.Numberformat.Format = "#,##0.00";
            worksheet.Cells[2, 10, row, 10].Style.Numberformat.Format = "#,##0.00";
        }

        /// <summary>
        /// CreateSummarySheet
        /// </summary>
        private static void CreateSummarySheet(List<ReportDto> reports, ExcelWorksheet worksheet)
        {
            // Formatting
            worksheet.TabColor = Color.Black;
            worksheet.DefaultRowHeight = 15;
            worksheet.Row(1).Style.Font.Bold = true;
            worksheet.Column(1).Width = 18;
            worksheet.Column(2).Width = 16;
            worksheet.Column(3).Width = 16;
            worksheet.Column(4).Width = 16;
            worksheet.Column(5).Width = 18;

            // Header
            var range = worksheet.Cells[1, 1, 1, 5];
            range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);

            worksheet.Cells[1, 1].Value = "Company name";
            worksheet.Cells[1, 2].Value = "Branch";
            worksheet.Cells[1, 3].Value = "Price";
            worksheet.Cells[1, 4].Value = "Vat";
            worksheet.Cells[1, 5].Value = "Total";

            // Unlike the BLS summary, only rows with Success status are summed, and rows of any
            // other status are left out. Rows are grouped by seller tax number, keeping the first
            // row's name and the branch cut from after character 13.
            var resultData = reports
                .Where(w => w.StatusId == (int)JobStatus.Success)
                .Select(it => new
                {
                    SellerName = it.SellerName,
                    TaxId = it.SellerTaxNo,
                    BranchNo = it.SellerTaxNo.Length > 13 ? it.SellerTaxNo.Substring(13, Math.Min(5, it.SellerTaxNo.Length - 13)) : "",
                    Price = it.Price,
                    Vat = it.Vat,
                    Total = it.Total,
                })
                .GroupBy(g => g.TaxId)
                .Select(s => new
                {
                    SellerName = s.First().SellerName,
                    SellerBranchNo = s.First().BranchNo,
                    Price = s.Sum(x => x.Price),
                    Vat = s.Sum(x => x.Vat),
                    Total = s.Sum(x => x.Total)
                }).ToList();

            // Seller rows start at row 2, directly under the grey header.
            var row = 2;
            // Data
            foreach (var item in resultData)
            {
                worksheet.Cells[row, 1].Value = item.SellerName;
                worksheet.Cells[row, 2].Value = item.SellerBranchNo;
                worksheet.Cells[row, 3].Value = item.Price;
                worksheet.Cells[row, 4].Value = item.Vat;
                worksheet.Cells[row, 5].Value = item.Total;
                row++;
            }

            // count table
            worksheet.Cells[row, 1].Style.Font.Bold = true;
            worksheet.Cells[row, 1].Value = "Total";
            worksheet.Cells[row, 3].Formula = $"SUM(C2:C{row - 1})";
            worksheet.Cells[row, 4].Formula = $"SUM(D2:D{row - 1})";
            worksheet.Cells[row, 5].Formula = $"SUM(E2:E{row - 1})";

            worksheet.Cells[2, 3, row, 3].Style.Numberformat.Format = "#,##0.00";
            worksheet.Cells[2, 4, row, 4].Style.Numberformat.Format = "#,##0.00";
            worksheet.Cells[2, 5, row, 5].Style.Numberformat.Format = "#,##0.00";
        }

        /// <summary>
        /// GenerateBlsReferenceNote
        /// </summary>
        private string GenerateBlsReferenceNote(ReportDto baseData, ReportDto? refData = null)
        {
            // The note is built from four parts: the Thai name of the base document type, a phrase
            // chosen by type, the referenced number and date, and an optional reason.
            var note = new StringBuilder();
            note.Append($"ออก{DocumentTypeHelper.GetThaiDocumentNameByType(baseData.DocumentType)}");

            // A type other than 80 and 81, or a base type equal to the reference row's type, gets
            // the replacement phrase. A type 80 or 81 row that references a different type, or has
            // no reference row, gets the other phrase.
            var isNotDebitOrCreditNote = baseData.DocumentType != "81" && baseData.DocumentType != "80";
            var isReplaced = baseData.DocumentType == refData?.DocumentType;

            if (isNotDebitOrCreditNote || isReplaced)
            {
                note.Append($"ฉบับใหม่ทดแทนฉบับเดิม");
            }
            else
            {
                note.Append($"ใบกำกับภาษี");
            }

            // With no reference row, the number comes from the base row's RefDocumentNo, and a
            // date is added only when RefDocumentDate is set. With a reference row, both come from
            // that row, using its DateCreated.
            if (refData == null)
            {
                note.Append($"เลขที่ {baseData.RefDocumentNo}");
                if (baseData.RefDocumentDate != null)
                {
                    note.Append($" ลงวันที่ {baseData.RefDocumentDate:dd MMM yyyy}");
                }
            }
            else
            {
                note.Append($"เลขที่ {refData.DocumentNo} ลงวันที่ {refData.DateCreated:dd MMM yyyy}");
            }

            // Resolve Adjust Reason from UI
            if (!string.IsNullOrWhiteSpace(baseData.Purpose))
            {
                // Purpose is looked up as a key in the Thai localization map, and a key that is
                // not found is written as given.
                var localized = localizationService.GetLocalization();
                note.Append(" สาเหตุ ");
                if (localized.Thai.TryGetValue(baseData.Purpose, out var resolvedPurpose))
                {
                    note.Append(resolvedPurpose);
                }
                else
                {
                    note.Append(baseData.Purpose);
                }
            }

            return note.ToString();
        }
    }
}
