/*
 * Serves transfer delivery reports in two grid formats and as an Excel export. Both grid methods
 * return the repository task directly without awaiting it. The export gets summary rows, loads the
 * document list and all statuses, and writes a twelve-column sheet. In that sheet, document codes
 * become Thai document names and numeric RD status strings become status names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.Dtos;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace valdaRia.Core.Application.Services;

public class TransferV2Service : ITransferV2Service
{
    
    private readonly ITransferV2Repository transferRepository;
    private readonly IDocumentRepository documentRepository;
    private readonly IStatusRepository statusRepository;
    public TransferV2Service(ITransferV2Repository transferRepository, IDocumentRepository documentRepository, IStatusRepository statusRepository)
    {
        this.transferRepository = transferRepository;
        this.documentRepository = documentRepository;
        this.statusRepository = statusRepository;
    }
    

    /// <summary>
    /// Returns the repository task itself, so any exception surfaces only when the caller awaits
    /// it.
    /// </summary>
    public Task<MuiDataGridResponse<TransferDeliveryReport>> GetTransferReports(string companyCode, MuiDataGridQueryOption queryOption)
    {
        return transferRepository.GetTransferReports(companyCode, queryOption);
    }
    
    
    public Task<MuiDataGridResponse<TransferDeliveryReportV2>> GetTransferReportsV2(string companyCode, MuiDataGridQueryOption queryOption)
    {
        return transferRepository.GetTransferReportsV2(companyCode, queryOption);
    }
    
    /// <summary>
    /// Returns null when the repository gives no list. The token reaches only the repository query,
    /// not the document and status loads or the workbook build.
    /// </summary>
    public async Task<Stream> GetEmailSummaryXlsL(string companyCode, ReportQueryXlsx request, CancellationToken cancellationToken = default)
    {
        var datas = await transferRepository.GetTransferReportSummaryXlsx(companyCode, request, cancellationToken);
        if (datas == null) return null;
        
        var documents = documentRepository.GetDocuments();
        // ToList produces the List<Status> that CreateXlsx takes, and fixes the set once before
        // the row loop searches it.
        var statuses = statusRepository.GetAll().ToList();

        return await CreateXlsx(datas, documents, statuses);
    }
    
    /// <summary>
    /// Row 1 holds twelve headers and data begins at row 2. Header columns and value columns must
    /// stay in the same order.
    /// </summary>
    private async Task<Stream> CreateXlsx(List<TransferDeliveryReportV2> datas,List<Document> documents,List<Status> statuses)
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
                worksheet.Cells[1, 2].Value = "DataFileName";
                worksheet.Cells[1, 3].Value = "ProcessDate";
                worksheet.Cells[1, 4].Value = "DocumentType";
                worksheet.Cells[1, 5].Value = "DocumentNo";
                worksheet.Cells[1, 6].Value = "IssueDate";
                worksheet.Cells[1, 7].Value = "BuyerNo";
                worksheet.Cells[1, 8].Value = "BuyerName";
                worksheet.Cells[1, 9].Value = "Price";
                worksheet.Cells[1, 10].Value = "Vat";
                worksheet.Cells[1, 11].Value = "Total";
                worksheet.Cells[1, 12].Value = "RDStatus";

                int row = 2;
                foreach (var data in datas)
                {
                    worksheet.Cells[row, 1].Value = data.DateCycle.ToString("dd-MM-yyyy");
                    worksheet.Cells[row, 2].Value = data.DataFileName;
                    worksheet.Cells[row, 3].Value = data.ProcessDate.ToString("dd-MM-yyyy");
                    // With no matching DocumentCode, or a match without a Thai name, the cell gets
                    // null.
                    worksheet.Cells[row, 4].Value = documents.FirstOrDefault(c => c.DocumentCode == data.DocumentType)?.DocumentNameTh;
                    worksheet.Cells[row, 5].Value = data.DocumentNo;
                    worksheet.Cells[row, 6].Value = data.IssueDate.ToString("dd-MM-yyyy");
                    worksheet.Cells[row, 7].Value = data.BuyerNo;
                    worksheet.Cells[row, 8].Value = data.BuyerName;
                    // Price, Vat and Total are written as their own values, not as formatted text
                    // as the dates above are.
                    worksheet.Cells[row, 9].Value = data.Price;
                    worksheet.Cells[row, 10].Value = data.Vat;
                    worksheet.Cells[row, 11].Value = data.Total;
                    // RDStatus is a string, and only values that parse as an integer are looked
                    // up. For example, "3" finds the status with StatusId 3. A non-numeric or
                    // empty value leaves column 12 unwritten, and an id with no matching status
                    // writes null.
                    if (int.TryParse(data.RDStatus, out var statusId))
                        worksheet.Cells[row, 12].Value = statuses.FirstOrDefault(c => c.StatusId == statusId)?.StatusName;
                    row++;
                }


                // The bytes are copied before the package is disposed, and the new stream starts
                // at position 0.
                return new MemoryStream(package.GetAsByteArray());
            }
        }
}
