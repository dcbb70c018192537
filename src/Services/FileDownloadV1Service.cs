/*
 * Builds the downloadable job-import template, either as a CSV file read as-is or as an Excel
 * workbook. For Excel, the seller-name sheet is filled with the company profiles and then data
 * validations are stripped from every sheet. The requested extension picks both the template file
 * under the configured template path and the shape of the response. A missing file, or an
 * extension other than csv or xlsx, yields a TemplateFileNotFound error response.
 */
using Dapper;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using OfficeOpenXml;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services
{
     public class FileDownloadV1Service : IFileDownloadService
     {
          private readonly AppSettings appSettings;
          private readonly ICompanyProfileService companyProfileService;


          /// <summary>
          /// The snapshot value is read once here, so the template path stays fixed for the
          /// lifetime of this instance.
          /// </summary>
          public FileDownloadV1Service(IOptionsSnapshot<AppSettings> appSettingsOptions, ICompanyProfileService companyProfileService)
          {
               appSettings = appSettingsOptions.Value;
               this.companyProfileService = companyProfileService;
          }

          public async Task<ResponseMessage> GetTemplateFile(string fileExtension)
          {

               bool isExcel = false;
               string templateFileName;
               // Null, empty or exactly "csv" selects the CSV template. The comparison is
               // case-sensitive, so "CSV", "xlsx" or any other value takes the Excel branch.
               if (string.IsNullOrEmpty(fileExtension) || fileExtension.Equals("csv"))
               {
                    templateFileName = "jobTemplateV1.csv";
               }
               else
               {
                    templateFileName = "valdaRiaTemplate.xlsx";
                    isExcel = true;
               }

               var filePath = Path.Combine(appSettings.TemplatePath, templateFileName);
               if (!File.Exists(filePath))
               {
                    return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.TemplateFileNotFound, ""));
               }

               byte[] templateBytes;
               byte[] csvFileContents;

               if (isExcel)
               {
                    var fileInfo = new FileInfo(filePath);
                    using (var excel = new ExcelPackage(fileInfo, false))
                    {
                         var sellerNameSheet = excel.Workbook.Worksheets["sellerName"];
                         if (sellerNameSheet != null)
                         {
                              // Each profile is paired with its zero-based position so that it
                              // lands on its own row.
                              var companies = (await companyProfileService.GetAllCompanyProfile())
                                   .Select((c, i) => new { c.CompanyName, c.BranchCode, Index = i });

                              foreach (var item in companies)
                              {
                                   // Branch "00000" shows the bare company name; any other branch
                                   // is appended, so name "Example" with branch "00002" becomes
                                   // "Example-00002".
                                   string value = item.BranchCode == "00000"
                                        ? item.CompanyName
                                        : $"{item.CompanyName}-{item.BranchCode}";

                                   // EPPlus cells are 1-based, so index 0 writes A1, index 1
                                   // writes A2, and so on down column A. Rows below the last
                                   // profile keep whatever the template already held there.
                                   sellerNameSheet.Cells[item.Index + 1, 1].Value = value;
                              }
                         }

                         // Data validations are cleared on every sheet, not just the seller sheet.
                         // (EPPlus 4's Clear() leaves them in the sheet XML; RemoveAll removes them.)
                         foreach (var ws in excel.Workbook.Worksheets)
                         {
                              ws.DataValidations.RemoveAll(_ => true);
                         }

                         // Serialising inside the using block captures the edited workbook before
                         // the package is disposed; nothing is written back to the template file.
                         templateBytes = excel.GetAsByteArray();
                    }

               }
               else
               {
                    templateBytes = await File.ReadAllBytesAsync(filePath);
               }

               // Decodes the bytes as text with the platform default encoding and re-encodes them
               // as UTF-8. Only the CSV response uses the result.
               csvFileContents = Encoding.UTF8.GetBytes(Encoding.Default.GetString(templateBytes));


               if (string.IsNullOrEmpty(fileExtension) || fileExtension.Equals("csv"))
               {
                    return new ResponseMessage(new TemplateFileAttachment
                    {
                         AttachmentType = "application/octet-stream",
                         Filename = templateFileName,
                         Extension = Path.GetExtension(templateFileName),
                         FileSize = csvFileContents.Length,
                         BinaryFile = csvFileContents
                    });
               }
               else if (fileExtension.Equals("xlsx"))
               {
                    // Only the exact value "xlsx" returns the workbook, sent with the spreadsheet
                    // content type and its raw serialised bytes.
                    return new ResponseMessage(new TemplateFileAttachment
                    {
                         AttachmentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                         Filename = templateFileName,
                         Extension = Path.GetExtension(templateFileName),
                         FileSize = templateBytes.Length,
                         BinaryFile = templateBytes

                    });
               }
               // Reached for any other non-empty extension, such as "xls", after the workbook has
               // already been built.
               return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.TemplateFileNotFound, ""));

          }
     }
}
