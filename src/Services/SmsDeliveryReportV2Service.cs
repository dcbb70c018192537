/*
 * Serves SMS delivery report data as a paged summary wrapped in a ResponseMessage, or as an Excel
 * export. For the export it gets the summary rows from the repository and loads the document list
 * once. It then passes both to CreateXlsx, which writes a header row and one sheet row per record.
 * Document codes become Thai document names and numeric status groups become text labels. The
 * finished workbook comes back as an in-memory stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace valdaRia.Core.Application.Services;

public class SmsDeliveryReportV2Service : ISmsDeliveryReportV2Service
{
    private readonly ICompanyRepository companyRepository;
    private readonly ISmsDeliveryReportV2Repository smsDeliveryReportV2Repository;
    private readonly IDocumentRepository documentRepository;

    public SmsDeliveryReportV2Service(ISmsDeliveryReportV2Repository smsDeliveryReportV2Repository, ICompanyRepository companyRepository, IDocumentRepository documentRepository)
    {
        this.smsDeliveryReportV2Repository = smsDeliveryReportV2Repository;
        this.companyRepository = companyRepository;
        this.documentRepository = documentRepository;
    }
    
    /// <summary>
    /// Passes the grid query straight to the repository. A null Result inside the returned wrapper
    /// becomes a DataNotFound error with an empty message; otherwise the whole repository response
    /// is wrapped as the success payload.
    /// </summary>
    public async Task<ResponseMessage> GetSmsReportSummary(string companyCode, MuiDataGridQueryOption adapterRequest)
    {
        var response = await smsDeliveryReportV2Repository.GetSmsReportSummary(companyCode, adapterRequest);
        if (response.Result is null)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode.DataNotFound, ""));
        }


        return new ResponseMessage(response);
    }
    
    /// <summary>
    /// Returns null rather than a stream when the repository gives no list, so callers must check
    /// for null. An empty list still yields a workbook that holds only the header row.
    /// </summary>
    public async Task<Stream> GetSmsSummaryXlsL(string companyCode, ReportQueryXlsx request)
    {
        var datas = await smsDeliveryReportV2Repository.GetSmsReportSummaryXlsx(companyCode, request);
        if (datas == null)
        {
            return null;
        }

        // Loaded once per export and searched for every row below, so each row costs a linear scan
        // of this list.
        var documents = documentRepository.GetDocuments();

        return await CreateXlsx(datas, documents);
    }
    
    /// <summary>
    /// Builds a single-sheet workbook in memory with eight headers in row 1. The header order and
    /// the order of values written per row must stay in step.
    /// </summary>
    private async Task<Stream> CreateXlsx(List<SmsDeliveryReportSummary> datas, List<Document> documents)
    {
        using (var package = new ExcelPackage())
        {
            var worksheet = package.Workbook.Worksheets.Add("Datas");

            worksheet.TabColor = System.Drawing.Color.Black;
            worksheet.DefaultRowHeight = 12;
            worksheet.Row(1).Height = 20;
            worksheet.Row(1).Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Row(1).Style.Font.Bold = true;
            worksheet.Cells[1, 1].Value = "DateCycle";
            worksheet.Cells[1, 2].Value = "ProductName";
            worksheet.Cells[1, 3].Value = "DocumentNo";
            worksheet.Cells[1, 4].Value = "DocumentType";
            worksheet.Cells[1, 5].Value = "SmstelNo";
            worksheet.Cells[1, 6].Value = "Send Date";
            worksheet.Cells[1, 7].Value = "Status";
            worksheet.Cells[1, 8].Value = "Detail";

            // Row 1 is the header, so data starts at row 2 and moves down one row per record; with
            // three records, rows 2 to 4 are filled.
            int row = 2;
            foreach (var data in datas)
            {
                // Dates are written as day-month-year text, so the cell holds a string rather than
                // a date value.
                worksheet.Cells[row, 1].Value = data.DateCycle.ToString("dd-MM-yyyy");
                worksheet.Cells[row, 2].Value = data.ProductName;
                worksheet.Cells[row, 3].Value = data.DocumentNo;
                // Matches the record's DocumentType against DocumentCode. With no match, or a
                // match without a Thai name, the cell value is null.
                worksheet.Cells[row, 4].Value = documents.FirstOrDefault(c => c.DocumentCode == data.DocumentType)?.DocumentNameTh;
                worksheet.Cells[row, 5].Value = data.SmstelNo;
                worksheet.Cells[row, 6].Value = data.DateStart.ToString("dd-MM-yyyy");

                // StatusGroup values 0 to 3 map to fixed labels; any other value writes an empty
                // string.
                switch (data.StatusGroup)
                {
                    case 0:
                        worksheet.Cells[row, 7].Value = "Waiting";
                        break;
                    case 1:
                        worksheet.Cells[row, 7].Value = "Success";
                        break;
                    case 2:
                        worksheet.Cells[row, 7].Value = "Failed";
                        break;
                    case 3:
                        worksheet.Cells[row, 7].Value = "Cancle";
                        break;
                    default:
                        worksheet.Cells[row, 7].Value = "";
                        break;
                }

                worksheet.Cells[row, 8].Value = data.Message;
                
                row++;
            }


            // The bytes are copied out before the using block disposes the package, and the new
            // MemoryStream starts at position 0 so the caller can read it from the beginning.
            return new MemoryStream(package.GetAsByteArray());
        }
    }
}
