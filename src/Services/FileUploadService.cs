/*
 * Accepts customer CSV uploads for a company, writes them into the company's input directory and
 * then asks the background job service to run at most one processing job. The company and its
 * products are loaded first. Validation checks the directory and every file extension before any
 * file is written. A job id is derived from the company symbol, product code, template number and
 * working flags. The method reports success once the files are written, whatever happens with the
 * job trigger.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Exceptionless;
using valdaRia.Core.Domain.ViewModels;

namespace valdaRia.Core.Application.Services
{
     public class FileUploadService : IFileUploadService
     {
          private readonly ICompanyRepository _companyRepository;
          private readonly IProductRepository _productRepository;
          private readonly IConfigurationService configurationService;
          private readonly HttpClient httpClient;

          public FileUploadService(ICompanyRepository companyRepository, IProductRepository productRepository, IConfigurationService configurationService, IHttpClientFactory httpClientFactory)
          {
               _companyRepository = companyRepository;
               this.configurationService = configurationService;
               // One client is created per service instance and reused for every trigger request.
               httpClient = httpClientFactory.CreateClient();
               _productRepository = productRepository;
          }



          public async Task<ResponseMessage> UploadJobFiles(List<IFormFile> files, string companyCode)
          {
               var company = await _companyRepository.GetByCompanyCode(companyCode);
               var products = await _productRepository.GetProductByCompany(companyCode);

               // Validation returns null when every check passes; otherwise the first failing
               // check's error response is returned and no file is written.
               var responseMessage = ValidateFiles(files, company.InputPath);
               if (responseMessage != null)
               {
                    return responseMessage;

               }
               foreach (var file in files)
               {
                    // GetFileName strips any directory part of the client-supplied name, and
                    // FileMode.Create overwrites an existing file of the same name.
                    var fullPath = Path.Combine(company.InputPath, Path.GetFileName(file.FileName));
                    using (var fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
                    {
                         await file.CopyToAsync(fileStream);
                    }
                    ExceptionlessClient.Default.CreateLog("Customer Upload File: " + file.FileName, Exceptionless.Logging.LogLevel.Info)

                    .AddTags("Upload", companyCode)
                    .AddObject(companyCode, "Company Code")
                    .AddObject(fullPath)
                    .Submit();
               }

               var valdaRiaHangFire = await configurationService.GetBackgroundServiceApiEndpointAsync();
               // Products are visited in ascending WorkingFlag order. The loop stops after the
               // first product that yields a job id, whether its POST succeeds or throws. The HTTP
               // response is logged, but its status is not checked.
               foreach (var product in products.OrderBy(p => p.WorkingFlag))
               {
                    var jobId = GetJobId(company, product);
                    if (!string.IsNullOrEmpty(jobId))
                    {
                         try
                         {
                              var response = await httpClient.PostAsync(valdaRiaHangFire + "/ScheduleAnyJobs/trigger-Job/" + jobId, null);

                              ExceptionlessClient.Default.CreateLog("Trigger job", Exceptionless.Logging.LogLevel.Info)
                              .AddTags("Upload", companyCode)
                              .AddObject(jobId)
                              .AddObject(response, "response")
                              .Submit();
                              break;
                         }
                         catch (Exception ex)
                         {
                              ex.ToExceptionless()
                              .AddTags("Upload", companyCode)
                              .AddObject(valdaRiaHangFire + "/ScheduleAnyJobs/triggerJob/" + jobId, "Endpoint")
                              .Submit();
                              break;

                         }
                    }
               }


               // Returned even when no product produced a job id or the trigger failed.
               return new ResponseMessage(true);
          }
          private static bool IsDirectoryWritable(string path)
          {
               try
               {
                    // Creating a randomly named file proves write access, and DeleteOnClose
                    // removes it as soon as the using block ends. Any exception, whether a missing
                    // directory or denied access, counts as not writable.
                    using (File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) return true;
               }
               catch
               {
                    return false;
               }
          }

          private ResponseMessage ValidateFiles(List<IFormFile> files, string path)
          {
               if (!Directory.Exists(path))
               {
                    return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.UploadDirectoryNotFound, "Directory not found"));
               }
               if (!IsDirectoryWritable(path))
               {
                    return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.NoWritePermission, "No write permission for directory"));
               }
               // An empty list passes. The check is a case-sensitive suffix match, so "jobs.CSV"
               // is rejected while "jobs.csv" passes, and one bad file rejects the whole batch.
               foreach (var file in files)
               {
                    if (!file.FileName.EndsWith(".csv"))
                    {
                         return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.UploadedFileNotSupport, "Support .csv only"));
                    }
               }
               return null;

          }

          private static string GetJobId(Company company, Product product)
          {
               // A missing symbol, product code or template number means no job for this product.
               if (string.IsNullOrEmpty(company.CompanySymbol) || string.IsNullOrEmpty(product.ProductCode) || string.IsNullOrEmpty(product.TemplateNo))
               {
                    return string.Empty;
               }
               var workings = (Workings)product.WorkingFlag;
               // The unbraced else binds to the inner if, so products with neither DownloadPhase2
               // nor DAEXPORT fall through to the empty result below.
               if (workings.HasFlag(Workings.DownloadPhase2) || workings.HasFlag(Workings.DAEXPORT))
                    if (workings.HasFlag(Workings.SYSTEMPRE))
                    {
                         // For example, symbol "ABC", code "P1" and template "2" with
                         // DownloadPhase2 and SYSTEMPRE give "PreProcess-ABC-P1-T2". Without
                         // SYSTEMPRE, the same product gives "Input-ABC-P1-T2".
                         return $"PreProcess-{company.CompanySymbol}-{product.ProductCode}-T{product.TemplateNo}";
                    }
                    else
                    {
                         return $"Input-{company.CompanySymbol}-{product.ProductCode}-T{product.TemplateNo}";
                    }

               return string.Empty;
          }
     }
}
