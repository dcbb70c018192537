/*
 * Manages job tasks and the detail records kept for each of their documents. It reads them back
 * for listing and download, finds their PDF and XML files, creates them from imported delivery
 * data, and moves their statuses forward while publishing events on the event bus. Reads go
 * through the repositories, many with AsNoTracking, while creation adds entities to the
 * repositories and the shared DbContext, writes them with one SaveChanges and only then inserts
 * timeline history. PDF lookup tries a path stored on the detail first, then Cloudflare R2 when
 * the company uses it, then local storage, then DocOne. UpdateStatusTask and
 * UpdateStatusTaskDetail change entities in memory and publish events without saving, and stop
 * changing a record once its status is at or above RejectedByRd.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Events;
using valdaRia.Core.Generator.Events;
using EventBus.Abstractions;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core;
using Microsoft.EntityFrameworkCore;
using valdaRia.Core.Domain.ViewModels;
using TKSLibrary;
using valdaRia.Domain.Core.Enums;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Domain.Core.Helpers;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Domain.Core.Dtos;
using Newtonsoft.Json;
using System.Linq.Expressions;
using LinqKit;
using System.Security.Cryptography;
using AutoMapper;
using valdaRia.Core.Application.ViewModels.JobTasks;
using System.Net.NetworkInformation;
using DnsClientX;
using Gofive.RabbitMail.Client;
using valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;
using valdaRia.Core.Domain.DTOs;
using valdaRia.Core.Domain.Models.Etax;
using Exceptionless;
using Microsoft.Extensions.Logging;

namespace valdaRia.Core.Application.Services
{
    public class JobTaskService : IJobTaskService
    {
        /// <summary>
        /// Besides plain object maps, the second creation path hands per-call values to this mapper
        /// through mapping option Items.
        /// </summary>
        private readonly IMapper mapper;
        private readonly IJobTaskRepository jobTaskRepository;
        private readonly IJobTaskDetailRepository jobTaskDetailRepository;
        private readonly ICompanyRepository companyRepository;
        private readonly IProductRepository productRepository;
        private readonly ITemplateTokenRepository templateTokenRepository;
        private readonly ITransferRepository transferRepository;
        private readonly IJobTaskDetailItemRepository jobTaskDetailItemRepository;
        /// <summary>
        /// The ChangeTracker of this context is cleared at the start of
        /// AddTransactionsByJobTaskAsync, and AddTask uses it to attach an existing task; manual
        /// task import and cancel save through it directly.
        /// </summary>
        private readonly ValdaRiaDbContext dbContext;
        /// <summary>
        /// A fixed label set in the constructor. The status updaters write it to ModifiedBy, and
        /// GetUserCreate uses it as the creator when no better user is known; the list-based
        /// AddTask writes the same text as its own literal.
        /// </summary>
        private readonly string systemName;
        private readonly IOptionsSnapshot<AppSettings> appSettingsOptions;
        private readonly IDocOneService docOneService;
        private readonly IStorageProviderFactory storageProviderFactory;
        private readonly ICompanyStorageProviderRepository companyStorageProviderRepository;
        private readonly ICustomerRepository customerRepository;
        private readonly IEventBus eventBus;
        private readonly ICompanyProfileRepository companyProfileRepository;
        private readonly IJobTaskRequestsService jobTaskRequestsService;
        private readonly IFileService fileService;
        private readonly IJobTaskDetailHistoryService jobTaskDetailHistoryService;
		private readonly ISystemUser systemUser;
        private readonly ICloudFlareService _cloudFlareService;
        private readonly ILogger<JobTaskService> _logger;
        private readonly IJobTaskDetailService _jobTaskDetailService;
        private readonly IXmlService _xmlService;

        /// <summary>
        /// IOptionsSnapshot binds settings once per scope, so every read within one request sees
        /// the same AppSettings. Only GetPdfFilePath reads it, to build the dated directory.
        /// </summary>
        private AppSettings AppSettings => appSettingsOptions.Value;

        public JobTaskService(IMapper mapper, IJobTaskRepository jobTaskRepository, IJobTaskDetailRepository jobTaskDetailRepository, IJobTaskDetailItemRepository jobTaskDetailItemRepository, ICompanyRepository companyRepository, IOptionsSnapshot<AppSettings> appSettingsOptions, IProductRepository productRepository,
            ITemplateTokenRepository templateTokenRepository, ITransferRepository transferRepository, ValdaRiaDbContext dbContext, IDocOneService docOneService,
            IStorageProviderFactory storageProviderFactory, ICloudFlareService cloudFlareService,
            ICustomerRepository customerRepository, ICompanyStorageProviderRepository companyStorageProviderRepository,
            ICompanyProfileRepository companyProfileRepository, IEventBus eventBus, IJobTaskRequestsService jobTaskRequestsService,
            IFileService fileService, IJobTaskDetailHistoryService jobTaskDetailHistoryService, ISystemUser systemUser, ILogger<JobTaskService> logger, IJobTaskDetailService jobTaskDetailService, IXmlService xmlService)
        {
            this.mapper = mapper;
            this.jobTaskRepository = jobTaskRepository;
            this.jobTaskDetailRepository = jobTaskDetailRepository;
            this.companyRepository = companyRepository;
            this.appSettingsOptions = appSettingsOptions;
            this.productRepository = productRepository;
            this.templateTokenRepository = templateTokenRepository;
            this.transferRepository = transferRepository;
            this.jobTaskDetailItemRepository = jobTaskDetailItemRepository;
            this.systemName = "valdaRia System";
            this.dbContext = dbContext;
            this.docOneService = docOneService;
            this.storageProviderFactory = storageProviderFactory;
            this.companyStorageProviderRepository = companyStorageProviderRepository;
            this.customerRepository = customerRepository;
            this.eventBus = eventBus;
            this.companyProfileRepository = companyProfileRepository;
            this.jobTaskRequestsService = jobTaskRequestsService;
            this.fileService = fileService;
            this.jobTaskDetailHistoryService = jobTaskDetailHistoryService;
            this.systemUser = systemUser;
            _cloudFlareService = cloudFlareService;
            _logger = logger;
            _jobTaskDetailService = jobTaskDetailService;
            _xmlService = xmlService;
        }

        /// <summary>
        /// The company's day display limit is fetched first and handed to the repository, which
        /// applies it to the lookup. A null company code is passed unchanged to both calls.
        /// </summary>
        public async Task<JobTaskSummary> GetTaskById(string eTaxNo, string companyCode = null)
        {
            var dayRecordDisplayLimit = await companyRepository.GetDayRecordDisplayLimitAsync(companyCode);
            return await jobTaskRepository.GetTaskById(eTaxNo, companyCode, dayRecordDisplayLimit);
        }

        /// <summary>
        /// Builds the view model from the repository row, then adds customer data, the remark from
        /// the entity table, the line items and the email list. Download flags are switched on only
        /// while the record is within the company's keep period; otherwise they keep whatever the
        /// mapping gave them. Example: DayOfKeepFile 30 and a record created 30.2 days ago gives
        /// 30.2 &gt; 30, so the flags are not set here.
        /// </summary>
        public async Task<JobTaskDetailViewModel> GetTaskDetail(string eTaxNo, string documentNo, string companyCode = null)
        {
            var data = await jobTaskDetailRepository.GetTaskDetail(eTaxNo, documentNo, companyCode);
            var taskDetail = mapper.Map<JobTaskDetailViewModel>(data);
            if (data != null)
            {
                taskDetail.CustomerDetail = mapper.Map<CustomerDetail>(data);
                // A second query reads the remark from the JobTaskDetail entity itself. An empty
                // company code drops the company condition, so a row of any company with this
                // EtaxNo and DocumentNo matches.
                var jobTaskDetail = await jobTaskDetailRepository.GetAll().FirstOrDefaultAsync(x => x.EtaxNo == eTaxNo && x.DocumentNo == documentNo && (string.IsNullOrEmpty(companyCode) || x.CompanyCode == companyCode));
                if (jobTaskDetail != null)
                {
                    taskDetail.Remark = jobTaskDetail.Remark;
                }
            }

            var jobTaskDetailItems = await jobTaskDetailItemRepository.GetJobTaskDetailItemsAsync(eTaxNo, documentNo, companyCode);
            // The null-conditional Count check leaves the mapped item list alone when the
            // repository returns null or an empty list.
            if (jobTaskDetailItems?.Count > 0)
            {
                taskDetail.JobTaskDetailItems = jobTaskDetailItems;
            }
            if (data != null && !string.IsNullOrEmpty(data.CompanyCode))
            {
                var company = companyRepository.GetById(data.CompanyCode);
                // The creation paths store EmailAddress1 as addresses joined with commas, so
                // splitting on a comma gives the list back. A null value leaves EmailAddresses
                // null.
                taskDetail.EmailAddresses = data.EmailAddress1?.Split(",")?.ToList();

                if (company != null)
                {
                    // TotalDays is fractional, so partial days count. The bound is inclusive: a
                    // record exactly DayOfKeepFile days old still allows downloads.
                    if ((ZonedDateTime.ZonedDateTimeHelper.Now - data.DateCreated).TotalDays <= company.DayOfKeepFile)
                    {
                        taskDetail.IsDowloadPdf = true;
                        taskDetail.IsDowloadXml = true;
                    }
                }
            }

            return taskDetail;
        }

        /// <summary>
        /// Uses the bytes that GetTaskDetailPdfFilePathAsync returns for R2 storage when they are
        /// present and non-empty. Otherwise it reads the returned path through the file service.
        /// With neither, it returns Stream.Null rather than null.
        /// </summary>
        public async Task<Stream> GetTaskDetailPdfFile(string eTaxNo, string documentNo, string companyCode = null)
        {
            var (filePath, pdfBytes) = await GetTaskDetailPdfFilePathAsync(eTaxNo, documentNo, companyCode);

            if (pdfBytes != null && pdfBytes.Length > 0)
            {
                return new MemoryStream(pdfBytes);
            }

            // Every miss branch of the lookup returns (null, null), so an empty path here means no
            // source was found.
            if (string.IsNullOrEmpty(filePath))
                return Stream.Null;

            // Reading goes through IFileService, the same service whose existence checks produced
            // this path.
            var bytes = await fileService.ReadAllBytesAsync(filePath);
            return new MemoryStream(bytes);
        }

        /// <summary>
        /// Returns a file path to an existing STANDARD_PDF path.
        /// For CF R2 storage the file content is returned as BytesContent as well.
        /// </summary>
        /// <param name="eTaxNo"></param>
        /// <param name="documentNo"></param>
        /// <param name="companyCode"></param>
        /// <returns></returns>
        public async Task<(string FilePath, byte[] BytesContent)> GetTaskDetailPdfFilePathAsync(string eTaxNo, string documentNo, string companyCode = null)
        {
            // Get job task and company info
            var (detail, company, product) = await GetRequiredEntities(eTaxNo, documentNo, companyCode);
            // A missing company is treated like a missing detail, so no storage is searched even
            // though the detail row exists.
            if (detail == null || company == null)
            {
                return (null, null);
            }

            // NOTE that Product can be null, as a template is not tied to a product
            // And also the case where the company name was changed, and we can no longer match the product from before.

            // case product is not null and product is not pdf then exit
            if (product != null && (product.IsPdf == false || !((Workings)product.WorkingFlag).HasFlag(Workings.Pdf)))
            {
                // Reached only when a product exists and either IsPdf is false or WorkingFlag
                // lacks the Pdf bit. A null product skips this check and the search goes on. The
                // log is informational and the caller receives no path.
                ExceptionlessClient.Default.CreateLog($"[GetTaskDetailPdfFilePath] Product is not support PDF generation - {detail.DocumentNo}", Exceptionless.Logging.LogLevel.Info)
                        .SetProperty("Product is pdf", product.IsPdf)
                        .SetProperty("Product working flag", product.WorkingFlag)
                        .AddTags("PdfFilePath")
                        .Submit();

                return (null, null);
            }

            // A Pdfpath stored on the detail takes priority over every computed location, but only
            // if the file service reports that the file exists. A stored path whose file is gone
            // falls through to the search below.
            if (TryGetExistingPdfPath(detail, out var path))
            {
                ExceptionlessClient.Default.CreateLog($"[GetTaskDetailPdfFilePath] Get PDF from existing path in JobTaskDetail - {detail.DocumentNo}", Exceptionless.Logging.LogLevel.Info)
                        .SetProperty("Path", path)
                        .AddTags("PdfFilePath")
                        .Submit();

                return (path, null);
            }

            // case 0. Generate a NAMING file path
            var pdfFilePath = GetPdfFilePath(detail, company, product);

            // case 1. cloudflare - return path AND byte content
            if (await IsCloudFlareStorage(company))
            {
                // When the company's provider is R2, the R2 result is final: a miss returns (null,
                // null) without trying local storage or DocOne. In that branch the computed path
                // only supplies the file name.
                return await GetCloudFlareFile(company, detail, pdfFilePath);
            }

            // case 2: pdf file is LocalStorage ok - return path only
            if (await fileService.ExistsAsync(pdfFilePath))
            {
                // Local storage returns the path alone; GetTaskDetailPdfFile reads the bytes
                // afterwards.
                ExceptionlessClient.Default.CreateLog($"[GetTaskDetailPdfFilePath] Get PDF from Local Storage - {detail.DocumentNo}", Exceptionless.Logging.LogLevel.Info)
                        .SetProperty("Path", pdfFilePath)
                        .AddTags("PdfFilePath")
                        .Submit();

                return (pdfFilePath, null);
            }


            // case 3 - get DocOne file path
            if (product?.IsDocOne == true || company.IsDocOne)
            {
                // DocOne is tried when either the product or the company has it enabled, so a
                // product IsDocOne of false does not stop a company-level true here. This differs
                // from the ?? choice made when details are created. A null DocOne file falls
                // through to the final no-file result.
                ExceptionlessClient.Default.CreateLog($"[GetTaskDetailPdfFilePath] Get PDF from DocOne Storage - {detail.DocumentNo}", Exceptionless.Logging.LogLevel.Info)
                    .AddTags("PdfFilePath")
                    .Submit();

                var docOneFile = await GetDocOneFile(detail, company, product);
                if (docOneFile != null)
                {
                    // The returned path comes from the DocOne service for the file record, not
                    // from the computed naming path.
                    return (docOneService.GetPathFile(docOneFile), null);
                }
            }

            // Case 4 - no file found
            return (null, null);
        }

        /// <summary>
        /// Loads the three entities in order and stops early, so a null company also means a null
        /// product. The product is looked up by the detail's ProductCode and TemplateNo and may be
        /// null even when the other two exist.
        /// </summary>
        private async Task<(JobTaskDetail Detail, Company Company, Product Product)> GetRequiredEntities(string eTaxNo, string documentNo, string companyCode)
        {
            var detail = await GetJobTaskDetail(eTaxNo, documentNo, companyCode).ConfigureAwait(false);
            if (detail == null)
                return (null, null, null);

            var company = await companyRepository.GetByIdAsync(detail.CompanyCode).ConfigureAwait(false);
            if (company == null)
                return (detail, null, null);

            var product = await productRepository.GetByIdAsync(detail.ProductCode, detail.TemplateNo).ConfigureAwait(false);
            return (detail, company, product);
        }

        /// <summary>
        /// An empty stored path and a path whose file is missing both give false with path set to
        /// null. This check uses the synchronous Exists.
        /// </summary>
        private bool TryGetExistingPdfPath(JobTaskDetail detail, out string path)
        {
            if (!string.IsNullOrEmpty(detail.Pdfpath) && fileService.Exists(detail.Pdfpath))
            {
                path = detail.Pdfpath;
                return true;
            }

            path = null;
            return false;
        }

        /// <summary>
        /// A company with no provider record, or with a different provider type, is treated as not
        /// using R2.
        /// </summary>
        private async Task<bool> IsCloudFlareStorage(Company company)
        {
            var companyStorageProvider = await companyStorageProviderRepository.GetByCompanyCodeAsync(company.CompanyCode).ConfigureAwait(false);
            return companyStorageProvider?.Type == (int)StorageProviderType.CloudFlareR2Storage;
        }

        private Task<JobTaskDetail> GetJobTaskDetail(string eTaxNo, string documentNo, string companyCode)
        {
            // The company condition is added only for a non-empty code, so null or empty matches
            // details of any company. AsNoTracking keeps the returned detail out of the change
            // tracker.
            var predicate = PredicateBuilder.New<JobTaskDetail>(w => w.EtaxNo == eTaxNo && w.DocumentNo == documentNo);

            if (!string.IsNullOrEmpty(companyCode))
            {
                predicate = predicate.And(w => w.CompanyCode == companyCode);
            }

            return jobTaskDetailRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(predicate);
        }

        /// <summary>
        /// The base path and the name format each come from the product when set, else from the
        /// company. The name format falls back to the literal {{Name}} placeholder, which
        /// StringFormatHelper fills from the detail. The directory is AppSettings.CreatePath of
        /// that base and the creation date as yyyyMMdd, with the file in a PDF subfolder. Example:
        /// base B, a format that gives INV-1 and creation day D give CreatePath(B,
        /// D)/PDF/INV-1.pdf.
        /// </summary>
        private string GetPdfFilePath(JobTaskDetail detail, Company company, Product product)
        {
            var basePath = product?.BasePath ?? company.BasePath;
            var dirPath = AppSettings.CreatePath(basePath, detail.DateCreated.ToString("yyyyMMdd"));

            var pdfFileName = product?.PdfNameFormat ?? company.PdfNameFormat ?? "{{Name}}";
            var fileName = StringFormatHelper.FormatFileName(pdfFileName, detail);

            // Details created at or before a fixed cutoff timestamp that carry a RefDocumentNo are
            // named after the safe form of that reference number instead of the formatted name.
            if (detail.DateCreated <= new DateTime(2025, 3, 5, 3, 42, 56, DateTimeKind.Local) && !string.IsNullOrEmpty(detail.RefDocumentNo))
            {
                fileName = StringFormatHelper.ToSafeFileName(detail.RefDocumentNo);
            }

            return Path.Combine(dirPath, "PDF", $"{fileName}.pdf");
        }

        /// <summary>
        /// Opens the company's provider with the ValdaRia prefix and looks under
        /// OutBox/Daily/&lt;creation date yyyyMMdd&gt;/PDF, ignoring the directory of the computed
        /// path. Two names are tried, first without and then with a DocumentType_ prefix. Example:
        /// DocumentType DT and computed name DT_INV-1.pdf give INV-1.pdf and DT_INV-1.pdf; a
        /// computed name INV-1.pdf gives the same two candidates.
        /// </summary>
        private async Task<(string FilePath, byte[] Content)> GetCloudFlareFile(Company company, JobTaskDetail detail, string pdfFilePath)
        {
            var storageService = await storageProviderFactory.CreateStorageProviderAsync(company, StorageR2PreFix.ValdaRia.ToString());

            // Extract the base name without extension from the original file path
            // e.g., "Document(CompanyCode)_InvoiceId12.pdf" -> "Document(CompanyCode)_InvoiceId12"
            var baseFileName = Path.GetFileName(pdfFilePath);
            var baseNameWithoutExtension = Path.GetFileNameWithoutExtension(baseFileName);
            
            // Extract the file name without the DocumentType_ prefix (if it exists)
            // e.g., "TX12020010600001_Document(CompanyCode)_InvoiceId12" -> "Document(CompanyCode)_InvoiceId12"
            var fileNameWithoutPrefix = baseNameWithoutExtension;
            // The prefix is stripped only on a case-sensitive match of DocumentType plus an
            // underscore. Otherwise both candidates are built from the unchanged name.
            if (baseNameWithoutExtension.StartsWith(detail.DocumentType + "_"))
            {
                fileNameWithoutPrefix = baseNameWithoutExtension.Substring((detail.DocumentType + "_").Length);
            }
            var fileNameWithoutPrefixPdf = fileNameWithoutPrefix + ".pdf";
            var fileNameWithPrefixPdf = detail.DocumentType + "_" + fileNameWithoutPrefix + ".pdf";
            
            // Try both file name patterns
            StorageFileInfo fileInfo = null;
            string fileNameUsed = null;
            
            // First try without DocumentType_ prefix
            var pdfFileInfo1 = new StorageFileInfo(Path.Combine("OutBox", "Daily", detail.DateCreated.ToString("yyyyMMdd"), "PDF", fileNameWithoutPrefixPdf));
            // Any exception from the read, such as a missing object, is swallowed and counts as
            // not found.
            try
            {
                await storageService.ReadFileAsync(pdfFileInfo1);
                // A read that succeeds with empty content also counts as not found, so the second
                // name is still tried.
                if (pdfFileInfo1.Content.Length > 0)
                {
                    fileInfo = pdfFileInfo1;
                    fileNameUsed = fileNameWithoutPrefixPdf;
                }
            }
            catch
            {
                // File not found with pattern 1, continue to pattern 2
            }
            
            // If not found, try with DocumentType_ prefix
            if (fileInfo == null)
            {
                var pdfFileInfo2 = new StorageFileInfo(Path.Combine("OutBox", "Daily", detail.DateCreated.ToString("yyyyMMdd"), "PDF", fileNameWithPrefixPdf));
                try
                {
                    await storageService.ReadFileAsync(pdfFileInfo2);
                    if (pdfFileInfo2.Content.Length > 0)
                    {
                        fileInfo = pdfFileInfo2;
                        fileNameUsed = fileNameWithPrefixPdf;
                    }
                }
                catch
                {
                    // File not found with pattern 2 either
                }
            }

            // One log entry records both candidate names and which one was used. It is logged as a
            // warning when neither was found.
            ExceptionlessClient.Default.CreateLog($"[GetCloudFlareFile] - {company.CompanyCode}", fileInfo != null ? Exceptionless.Logging.LogLevel.Info : Exceptionless.Logging.LogLevel.Warn)
                    .SetProperty("StorageR2PreFix", StorageR2PreFix.ValdaRia.ToString())
                    .SetProperty("Original File Name", baseFileName)
                    .SetProperty("Pattern 1 (Without Prefix)", fileNameWithoutPrefixPdf)
                    .SetProperty("Pattern 2 (With Prefix)", fileNameWithPrefixPdf)
                    .SetProperty("File Name Used", fileNameUsed ?? "None - File not found")
                    .SetProperty("Success", fileInfo != null)
                    .AddTags("CloudFlareFile")
                    .Submit();
            
            if (fileInfo == null)
            {
                return (null, null);
            }

            // On success the first element is the storage file name without extension, not a local
            // path, and the content is converted to a new array. Callers that want the file must
            // use the second element.
            return (fileInfo.FileNameWithoutExtension, fileInfo.Content.ToArray());
        }

        /// <summary>
        /// The interpolated fallback $"{{{{Name}}}}" escapes each brace pair, which produces the
        /// same {{Name}} text that GetPdfFilePath uses.
        /// </summary>
        private Task<DocOneFile> GetDocOneFile(JobTaskDetail detail, Company company, Product product)
        {
            var fileNameBuilder = product?.PdfNameFormat ?? company.PdfNameFormat ?? $"{{{{Name}}}}";
            return docOneService.GetDocOneFileAsync(detail, fileNameBuilder, company.CompanyCode);
        }

        /// <summary>
        /// Reads one page of details within the company's display limit and sets each row's
        /// download flags. The company is taken from the first row and applied to every row. The
        /// PDF and XML flags come from the parent task's WorkingFlag bits. Each row is fetched
        /// again through GetTaskDetail to read its DateCreated, so the page costs one extra query
        /// per row.
        /// </summary>
        public async Task<ListWithIndexOf<JobTaskDetailSummary>> GetTaskDetails(string eTaxNo, SyncfusionDataAdapterRequest adapterRequest, string companyCode = null)
        {
            var dayRecordDisplayLimit = await companyRepository.GetDayRecordDisplayLimitAsync(companyCode);
            var details = await jobTaskDetailRepository.GetByTaskNo(eTaxNo, adapterRequest, companyCode, dayRecordDisplayLimit);
            // An empty page returns at once, which also keeps First() below from throwing.
            if (details.Count == 0)
            {
                return details;
            }
            var company = await companyRepository.GetByIdAsync(details.Result.First().CompanyCode);

            // When no task matches, FirstOrDefaultAsync yields 0, which as Workings has no bits.
            // Every row inside the keep period then gets both flags false.
            var workingFlag = (Workings)await jobTaskRepository.GetAll().AsNoTracking().Where(it => it.EtaxNo == eTaxNo).Select(it => it.WorkingFlag).FirstOrDefaultAsync();
            foreach (var detail in details.Result)
            {
                var taskDetail = await jobTaskDetailRepository.GetTaskDetail(eTaxNo, detail.DocumentNo, companyCode);
                // Rows older than DayOfKeepFile days lose both flags whatever the working flags
                // say. Example: DayOfKeepFile 7, a row 3 days old and a WorkingFlag with Pdf only
                // give IsDowloadPdf true and IsDowloadXml false.
                if ((ZonedDateTime.ZonedDateTimeHelper.Now - taskDetail.DateCreated).TotalDays > company.DayOfKeepFile)
                {
                    detail.IsDowloadPdf = false;
                    detail.IsDowloadXml = false;
                }
                else
                {
                    detail.IsDowloadPdf = workingFlag.HasFlag(Workings.Pdf);
                    detail.IsDowloadXml = workingFlag.HasFlag(Workings.Xml);
                }
            }
            return details;
        }

        /// <summary>
        /// Returns null when no detail matches. Otherwise it tries the local Xmlpath, then the
        /// Cloudflare service lookup, and returns null when both miss. The predicate is built the
        /// same way as in GetJobTaskDetail. This method does not regenerate XML;
        /// HandleRegenerateXmlAsync does.
        /// </summary>
        public async Task<Stream> GetTaskDetailXmlFileAsync(string eTaxNo, string documentNo, string companyCode = null)
        {
            var predicate = PredicateBuilder.New<JobTaskDetail>(w => w.EtaxNo == eTaxNo && w.DocumentNo == documentNo);

            if (!string.IsNullOrEmpty(companyCode))
            {
                predicate = predicate.And(w => w.CompanyCode == companyCode);
            }
            _logger.LogInformation($"[GetTaskDetailXmlFileAsync] EtaxNo: {eTaxNo},DocumentNo: {documentNo}");
            var data = await jobTaskDetailRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(predicate);
            if (data == null)
            {
                return null;
            }

            try
            {
                // Exceptions from the local existence check or the read are logged at information
                // level and fall through to the R2 lookup.
                if (await fileService.ExistsAsync(data.Xmlpath))
                {
                    byte[] xmlFileAsBytes = await fileService.ReadAllBytesAsync(data.Xmlpath);
                    _logger.LogInformation($"[GetTaskDetailXmlFileAsync:Xmlpath] EtaxNo: {eTaxNo},DocumentNo: {documentNo}");
                    return new MemoryStream(xmlFileAsBytes);
                }
            }
            catch (Exception)
            {
                _logger.LogInformation($"Local read failed, falling back to r2 storage");
            }


            try
            {
                // The cloud lookup is keyed by EtaxNo, DocumentNo and CompanyCode from the stored
                // row, and only non-empty XmlContent counts as found. A failure is sent to
                // Exceptionless and logged before null is returned.
                var cloudFlareFileInfo = await _cloudFlareService.GetCloudFlareFile(data.EtaxNo, data.DocumentNo, data.CompanyCode);
                if (cloudFlareFileInfo?.XmlContent != null && cloudFlareFileInfo.XmlContent.Length > 0)
                {
                    _logger.LogInformation($"[GetTaskDetailXmlFileAsync:cloud] EtaxNo: {eTaxNo},DocumentNo: {documentNo}");
                    return new MemoryStream(cloudFlareFileInfo.XmlContent);
                }
            }
            catch (Exception e)
            {
                ExceptionlessClient.Default.CreateLog("Cloud lookup failed")
                                .SetProperty("Ex", e.Message)
                                .Submit();

                _logger.LogInformation($"r2 storage read file failed, falling back regenerate xml EtaxNo: {eTaxNo},DocumentNo: {documentNo}");
            }

            return null;
        }
        
        /// <summary>
        /// Same pattern as GetTaskById: the display limit is fetched first and passed to the
        /// repository, which applies it along with the paging request.
        /// </summary>
        public async Task<ListWithIndexOf<JobTaskSummary>> GetTasks(string companyCode, SyncfusionDataAdapterRequest adapterRequest)
        {
            var dayRecordDisplayLimit = await companyRepository.GetDayRecordDisplayLimitAsync(companyCode);
            return await jobTaskRepository.GetTasks(companyCode, adapterRequest, dayRecordDisplayLimit);
        }

        /// <summary>
        /// Counts the company's tasks per StatusId in the database. Statuses with no tasks are
        /// absent from the list rather than listed with a count of zero.
        /// </summary>
        public Task<List<JobTaskStatusSummary>> GetTasksStatusSummary(string companyCode)
        {
            return jobTaskRepository.GetAll().AsNoTracking()
                .Where(w => w.CompanyCode == companyCode)
                .GroupBy(b => b.StatusId)
                .Select(s => new JobTaskStatusSummary { StatusId = s.Key, Count = s.Count() })
                .ToListAsync();
        }

        /// <summary>
        /// The same grouping for the details of one task, where both the company and the EtaxNo
        /// must match.
        /// </summary>
        public Task<List<JobTaskStatusSummary>> GetTaskDetailsStatusSummary(string companyCode, string eTaxNo) =>
            jobTaskDetailRepository.GetAll().AsNoTracking()
                .Where(w => w.CompanyCode == companyCode && w.EtaxNo == eTaxNo)
                .GroupBy(b => b.StatusId)
                .Select(s => new JobTaskStatusSummary { StatusId = s.Key, Count = s.Count() })
                .ToListAsync();

        /// <summary>
        /// Sets the RD status to Skip and clears Xmlpath. With Xmlpath null,
        /// UpdateStatusTaskAndTaskDetail gives the detail no per-file error message.
        /// </summary>
        private static void SkipRd(JobTaskDetail detail)
        {
            // RD Skip before valid
            detail.RdstatusId = (int)TransferRdStatus.Skip;
            detail.Xmlpath = null;
        }
        /// <summary>
        /// Creates a job task with one detail per imported document, or appends details to
        /// existingTask. Routing data (template token, company profile code, seller tax id) is read
        /// only from the first delivery and its first document. Details are built and added, the
        /// linked job request is marked complete, everything is saved, and only then are timeline
        /// entries written and the change tracker cleared. Throws when no product matches, or when
        /// a parsed request id has no job request.
        /// </summary>
        public async Task<JobTask> AddTask(DataImportModel dataImport, bool isBatchProcessing = false, bool skipSignPdfPrinting = false, Workings workingFlag = default,
           long? docOneIdStart = null, EventUserImportModel userImportModel = null, JobTask existingTask = null)
        {
            var token = dataImport.DeliveryModels[0].DeliveryInfo.TemplateToken;
            var companyProfileCode = dataImport.DeliveryModels[0].DeliveryInfo.CompanyCode;
            var sellerTaxid = dataImport.DeliveryModels[0].Documents[0].Header.SellerTradeParty.TaxId.Trim();
            // When no profile code is supplied, an 18-character seller tax id is split into its
            // first 13 characters as the tax id and its last 5 as the branch to find the profile.
            // Example: a 13-digit id followed by 00001 looks up that id with branch 00001. Any
            // other length leaves the code null.
            if (string.IsNullOrEmpty(companyProfileCode) && !string.IsNullOrEmpty(sellerTaxid) && sellerTaxid.Length == 18)
            {
                var companyProfile = await companyProfileRepository.GetByBranchNo(sellerTaxid.Substring(0, 13), sellerTaxid.Substring(sellerTaxid.Length - 5, 5));
                companyProfileCode = companyProfile?.CompanyCode;
            }

            var template = await templateTokenRepository.GetByToken(token);
            var company = await companyRepository.GetByCompanyCode(template.CompanyCode);
            var companyProfiles = await companyProfileRepository.GetByGuidAsync(company.GuId);
            Product product;
            string productCode, templateNo;
            // For template company codes that start with G, except those starting with GO00008,
            // the product is resolved from the company profile code and its ProductCode and
            // TemplateNo are used. All other codes use the template's own keys. Both prefix tests
            // ignore case.
            if (template.CompanyCode.StartsWith("G", StringComparison.OrdinalIgnoreCase) && !template.CompanyCode.StartsWith("GO00008", StringComparison.OrdinalIgnoreCase))
            {
                product = await productRepository.GetProductByCompanyProfileCode(template.CompanyCode, companyProfileCode)
                    ?? throw new InvalidOperationException($"Product not found for CompanyCode: '{template.CompanyCode}', CompanyProfileCode: '{companyProfileCode}'");
                productCode = product.ProductCode;
                templateNo = product.TemplateNo;
            }
            else
            {
                product = await productRepository.GetCompanyProductByKey(template.CompanyCode, template.ProductCode, template.TemplateNo)
                    ?? throw new InvalidOperationException($"Product not found for CompanyCode: '{template.CompanyCode}', ProductCode: '{template.ProductCode}', TemplateNo: '{template.TemplateNo}'");
                productCode = template.ProductCode;
                templateNo = template.TemplateNo;
            }
            // An unparsable or empty request id leaves Guid.Empty, which is stored as null and
            // skips the request update below.
            var jobTaskRequestIdParseResult = Guid.TryParse(dataImport.DeliveryModels[0].DeliveryInfo.JobTaskRequestId, out var jobTaskRequestId);
            var createdByUser = GetUserCreate(userImportModel);

            // JobType is true only for a single delivery outside batch processing. CountFile
            // counts documents across all deliveries; for example, deliveries with 3 and 1
            // documents give 4. WorkingFlag is copied from the product, while the workingFlag
            // argument only drives DocOne id allocation.
            var task = existingTask ?? new JobTask
            {
                EtaxNo = dataImport.DeliveryModels[0].eTaxNo,
                JobTaskRequestId = jobTaskRequestIdParseResult && jobTaskRequestId != Guid.Empty ? jobTaskRequestId : null,
                CompanyCode = template.CompanyCode,
                CompanyProfileCode = companyProfileCode,
                ProductCode = productCode,
                TemplateNo = templateNo,
                JobType = !isBatchProcessing && dataImport.DeliveryModels.Count == 1,
                CountFile = dataImport.DeliveryModels.SelectMany(it => it.Documents).Count(),
                StatusId = Convert.ToInt32(JobStatus.Start),
                DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
                CreatedBy = createdByUser,
                DateModified = null,
                ModifiedBy = null,
                DateCompleted = null,
                ErrorMessage = null,
                SuccessQty = 0,
                FailQty = 0,
                DateCycle = dataImport.DateCycle,
                WorkingFlag = product.WorkingFlag,
                DataFileName = dataImport.InputFileName
            };

            // Details are attached to task.JobTaskDetails and added to the repository before
            // saving, so the same SaveChanges writes them. Skipped documents also raise
            // task.SuccessQty during this call.
            await AddTaskDetailAsync(dataImport, task, company, companyProfiles, template, createdByUser, product, companyProfileCode, workingFlag, docOneIdStart, skipSignPdfPrinting);

            // The job request is marked complete before the task is saved, and a missing request
            // throws at this point.
            if (jobTaskRequestId != Guid.Empty)
            {
                var jobRequest = await jobTaskRequestsService.GetJobRequestByRequestId(jobTaskRequestId)
                    ?? throw new InvalidOperationException($"Job request `{dataImport.DeliveryModels[0].DeliveryInfo.JobTaskRequestId}` not found.");
                await jobTaskRequestsService.UpdateJobRequestStatus((int)JobRequestStatus.Complete, jobRequest);
            }

            if (existingTask == null)
            {
                jobTaskRepository.Add(task);
            }
            else
            {
                // Attach starts the task as unchanged, and only CountFile is then flagged as
                // modified, so that is the only task column this save updates. The new details
                // were added through the repository.
                var fileAddCount = dataImport.DeliveryModels.SelectMany(it => it.Documents).Count();
                task.CountFile += fileAddCount;

                dbContext.Attach(task);
                dbContext.Entry(task).Property(t => t.CountFile).IsModified = true;
            }
            var savedCount = await jobTaskRepository.SaveChangesAsync();
            // An existing task is always returned. A new task is returned only if the save wrote
            // at least one row; otherwise the result is null.
            var result = existingTask != null ? task : savedCount > 0 ? task : null;


            // Insert Event histories
            foreach (var detail in task.JobTaskDetails)
            {
                // Timeline entries are written after the save. A detail with a RefDocumentNo is a
                // revise: the referenced document, found by number within the task's company, gets
                // a Revised entry that points to the new document, and the new detail gets a
                // Revise entry instead of System.
                var eventType = EventHistoryType.System;

                // Add E-Revise source
                if (!string.IsNullOrWhiteSpace(detail.RefDocumentNo))
                {
                    eventType = EventHistoryType.Revise;
                    var refDetail = await jobTaskDetailRepository.GetByDocumentNoAsync(detail.RefDocumentNo, task.CompanyCode);
                    if (refDetail != null)
                    {
                        await jobTaskDetailHistoryService.InsertTimelineAsync(refDetail.EtaxNo, refDetail.DocumentNo, refDetail.DocumentType, refDetail.CompanyCode, EventHistoryType.Revised, UserHistoryType.System, null, null, detail.EtaxNo, detail.DocumentNo, userImportModel);
                    }
                }

                await jobTaskDetailHistoryService.InsertTimelineAsync(task.EtaxNo, detail.DocumentNo, detail.DocumentType, detail.CompanyCode, eventType, UserHistoryType.System, null, null, null, detail.RefDocumentNo, userImportModel);
            }

            // clear object to prevent error svae on other
            jobTaskRepository.ClearChangeTracker(task);

            return result;
        }

        /// <summary>
        /// Walks each delivery, works out its revise flag, recipient list, SMS number and delivery
        /// method, and hands its documents to AddTaskDetailByDocumentAsync. The DocOne flag and the
        /// base path prefer the product's value and fall back to the company's. The date folder is
        /// fixed once per call using English culture. The DocOne counter returned for one delivery
        /// is passed into the next, so ids keep increasing across all deliveries.
        /// </summary>
        private async Task AddTaskDetailAsync(DataImportModel dataImport, JobTask task, Company company, List<CompanyProfile> companyProfiles, TemplateToken template,
            string createdByUser, Product product, string companyProfileCode, Workings workingFlag, long? docOneIdStart, bool skipSignPdfPrinting)
        {

            int docOneIdUsedQty = 0;

            bool? isDocOne = product.IsDocOne ?? company.IsDocOne;
            var basePath = product.BasePath ?? company.BasePath;
            var dateFolder = ZonedDateTime.ZonedDateTimeHelper.Now.ToString("yyyyMMdd", CultureInfoHelper.CultureInfoEN);
            foreach (var delivery in dataImport.DeliveryModels)
            {
                bool isRevisExitDocument = false;
                // Revising existing documents needs both the company feature PostEReviseAllow and
                // a CustomAction of revise in any letter case. A null CustomAction counts as no.
                if (company.EnabledFeatures.HasFlag(EnabledFeatures.PostEReviseAllow))
                {
                    if (delivery.DeliveryInfo.CustomAction?.ToLower().Equals("revise", StringComparison.CurrentCultureIgnoreCase) ?? false)
                    {
                        isRevisExitDocument = true;
                    }
                }

                List<string> emails;
                // Custom addresses are filtered of blanks and de-duplicated. EmailAddress2 and
                // then EmailAddress1 are each inserted at the front, giving the order 1, 2,
                // custom. Example: a, b and custom [c, blank, c] give a,b,c. Primary addresses are
                // not checked against the custom ones, and no addresses at all leaves email null.
                if (delivery.DeliveryInfo.CustomEmailAddresses?.Count > 0)
                {
                    emails = delivery.DeliveryInfo.CustomEmailAddresses.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                }
                else
                {
                    emails = new List<string>();
                }
                if (!string.IsNullOrEmpty(delivery.DeliveryInfo.EmailAddress2))
                {
                    emails.Insert(0, delivery.DeliveryInfo.EmailAddress2);
                }

                if (!string.IsNullOrEmpty(delivery.DeliveryInfo.EmailAddress1))
                {
                    emails.Insert(0, delivery.DeliveryInfo.EmailAddress1);
                }

                string email = null;
                if (emails.Count != 0)
                    email = string.Join(',', emails);

                // The SMS number is cut to at most 16 characters: a 20-character value keeps its
                // first 16, and null stays null.
                string smsTelNo = delivery.DeliveryInfo.SMSTelNo1?[..Math.Min(16, delivery.DeliveryInfo.SMSTelNo1?.Length ?? 0)];
                var documents = delivery.Documents;

                // Delivery Method
                var deliveryMethod = DocumentDeliveryMethods.None;
                // eDeliveryType and IsAlertbySMS are strings, and only the exact value 1 sets the
                // matching flag; both flags can be set together.
                if (delivery.DeliveryInfo.eDeliveryType == "1")
                {
                    deliveryMethod |= DocumentDeliveryMethods.EReceipt;
                }

                if (delivery.DeliveryInfo.IsAlertbySMS == "1")
                {
                    deliveryMethod |= DocumentDeliveryMethods.SMSNotify;
                }

                docOneIdUsedQty = await AddTaskDetailByDocumentAsync(documents,
                    company, task, companyProfiles,
                    template, delivery, createdByUser, isRevisExitDocument, email, smsTelNo,
                    basePath, dateFolder, delivery.RefDocumentNo,
                    deliveryMethod, workingFlag, docOneIdStart, skipSignPdfPrinting, isDocOne.Value, companyProfileCode, docOneIdUsedQty);
            }
        }

        /// <summary>
        /// Builds one JobTaskDetail per document, publishes a customer event for its buyer, and
        /// adds the detail to the task and to the repository. It returns the DocOne counter after
        /// its increments. The seller's company profile is matched on the first 13 characters of
        /// the seller tax id plus the last 5 as the branch, falling back to the tax id alone.
        /// </summary>
        private async Task<int> AddTaskDetailByDocumentAsync(List<Document> documents, Company company, JobTask task, List<CompanyProfile> companyProfiles, TemplateToken template, DeliveryModel delivery,
            string createdByUser, bool isRevisExitDocument, string email, string smsTelNo, string basePath, string dateFolder, string refDocumentNo,
            DocumentDeliveryMethods deliveryMethod, Workings workingFlag, long? docOneIdStart, bool skipSignPdfPrinting, bool isDocOne, string companyProfileCode, int docOneIdUsedQty)
        {
            string conversationId = null;
            foreach (var document in documents)
            {
                var header = document.Header;

                // Seller and buyer
                var companyProfile = companyProfiles.FirstOrDefault(f => f.TaxId == header.SellerTradeParty.TaxId.Substring(0, 13)
                    && f.BranchNo == header.SellerTradeParty.TaxId.Substring(header.SellerTradeParty.TaxId.Length - 5, 5))
                    ?? companyProfiles.FirstOrDefault(f => f.TaxId == header.SellerTradeParty.TaxId.Substring(0, 13));
                // Convert.ToDateTime throws on an unparsable issue date, and the exception leaves
                // AddTask before anything is saved.
                var dateDocument = Convert.ToDateTime(header.ExchangedDocument.IssueDateTime, CultureInfoHelper.CultureInfoEN);
                // An auto-send date is computed only when the company auto-sends to RD and a
                // profile matched. A conversation id is generated for every document of an
                // auto-sending company.
                var dateAutoSendRd = company.IsAutoSendRd && companyProfile != null ? companyProfileRepository.GetDateAutoSendRD(ZonedDateTime.ZonedDateTimeHelper.Now, dateDocument, companyProfile, 10) : null;
                if (company.IsAutoSendRd)
                {
                    conversationId = transferRepository.GenerateConversationId(header.SellerTradeParty.TaxId);
                }

                // RefDocument
                var documentNo = header.ExchangedDocument.Id;
                var documentType = header.ExchangedDocument.TypeCode;
                DateTime? refDocumentDate = null;

                // A non-blank IssueAssignedId in the header replaces the delivery-level reference
                // number. Its date is kept only if it parses.
                if (!string.IsNullOrWhiteSpace(header.AdditionalReferencedDocument.IssueAssignedId))
                {
                    refDocumentNo = header.AdditionalReferencedDocument.IssueAssignedId;

                    if (DateTime.TryParse(header.AdditionalReferencedDocument.IssueDateTime, out var refDt))
                    {
                        refDocumentDate = refDt;
                    }
                }

                // For a revise, earlier details with this document number under the template's
                // company, product and template are marked as revised before the new detail is
                // created.
                if (isRevisExitDocument)
                {
                    await jobTaskDetailRepository.UpdateStatusToReviseByDocumentNo(documentNo, template.CompanyCode, template.ProductCode, template.TemplateNo);
                }

                // Buyer id, tax id and name default to empty strings, and the PDF password is
                // stored encrypted. The XML path is a temp location built with backslashes as
                // basePath\temp\yyyyMMdd\XML\TemplateNo\DocumentType\<safe document number>.xml. A
                // reference number equal to the document's own number is stored as null.
                var detail = new JobTaskDetail
                {
                    // Header
                    EtaxNo = task.EtaxNo,
                    CompanyCode = task.CompanyCode,
                    ProductCode = task.ProductCode,
                    TemplateNo = task.TemplateNo,
                    DocumentNo = documentNo,
                    DocumentType = documentType,
                    DateDocument = dateDocument,
                    SellerNo = header.SellerTradeParty.Id,
                    SellerTaxNo = header.SellerTradeParty.TaxId,
                    SellerName = header.SellerTradeParty.Name,
                    BuyerNo = header.BuyerTradeParty.Id ?? "",
                    BuyerTaxNo = header.BuyerTradeParty.TaxId ?? "",
                    BuyerName = header.BuyerTradeParty.Name ?? "",
                    TaxIdSchemeId = header.BuyerTradeParty.TaxIdSchemeId,
                    DiscountName = header.SpecifiedTradeAllowance.Reason ?? "",
                    IsVatIncluded = header.ApplicableTradeTax.IsIncludeVat,
                    EmailAddress1 = email,
                    EmailAddress2 = null,
                    SmstelNo = smsTelNo,
                    Pdfpassword = delivery.DeliveryInfo.Password == null ? null : EncryptionHelper.Encrypt(delivery.DeliveryInfo.Password),
                    StatusId = Convert.ToInt32(JobStatus.Start),
                    Xmlpath = $"{basePath}\\temp\\{dateFolder}\\XML\\{task.TemplateNo}\\{documentType}\\{StringFormatHelper.ToSafeFileName(documentNo)}.xml",
                    ConversationId = conversationId,
                    DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
                    CreatedBy = createdByUser,
                    RefDocumentNo = documentNo == refDocumentNo ? null : refDocumentNo,
                    RefDocumentDate = refDocumentDate,
                    DeliveryMethod = deliveryMethod,
                    DateAutoSendRd = dateAutoSendRd
                };

                // Purpose is assigned only when non-blank, so a blank header value leaves the
                // entity default.
                if (!string.IsNullOrWhiteSpace(header.ExchangedDocument.Purpose))
                {
                    detail.Purpose = header.ExchangedDocument.Purpose;
                }

                detail.Remark = document.Remark;

                // Payment
                UpdateJobTaskDetailPricing(detail, header);

                // Customer
                var customer = new Customer
                {
                    CompanyCode = task.CompanyCode,
                    CompanyProfile = companyProfileCode,
                    CustomerName = detail.BuyerName,
                    TaxId = detail.BuyerTaxNo,
                    TaxIdSchemeId = header.BuyerTradeParty.TaxIdSchemeId,
                    EmailAddress = detail.EmailAddress1,
                    Address1 = header.BuyerTradeParty.AddressLine1,
                    Address2 = header.BuyerTradeParty.AddressLine2,
                    CountryCode = header.BuyerTradeParty.CountryId,
                    ProvinceCode = header.BuyerTradeParty.CountrySubDivisionName,
                    DistrictCode = header.BuyerTradeParty.CityName,
                    SubDistrictCode = header.BuyerTradeParty.CitySubDivisionName,
                    PostCode = header.BuyerTradeParty.Postcode,
                    PhoneNumber = header.BuyerTradeParty.PhoneNumber,
                    BuildingNumber = header.BuyerTradeParty.BuildingNumber,
                    BuildingName = header.BuyerTradeParty.BuildingName,
                    DateCreated = task.DateCreated,
                    Alley = header.BuyerTradeParty.Alley,
                    Village = header.BuyerTradeParty.Village,
                    VillageNumber = header.BuyerTradeParty.VillageNo,
                    Street = header.BuyerTradeParty.Street,
                    LanguageCode = string.IsNullOrWhiteSpace(header.ExchangedDocument.LanguageCode) ? "th-TH" : header.ExchangedDocument.LanguageCode
                };

                // The customer record is not saved here. An AddOrUpdateCustomerEvent is published
                // for each document, before the task itself is saved.
                await eventBus.PublishAsync(new AddOrUpdateCustomerEvent(customer));

                // Each document takes one DocOne id per enabled output, Pdf first. Example: start
                // 1000 with both Pdf and Xml gives the first document 1000 and 1001 and the second
                // 1002 and 1003. With no start value the ids stay null, but the counter still
                // advances.
                if (isDocOne)
                {
                    if (workingFlag.HasFlag(Workings.Pdf))
                    {
                        detail.PdfDocOneFileId = docOneIdStart == null ? null : docOneIdStart + docOneIdUsedQty;
                        docOneIdUsedQty++;
                    }

                    if (workingFlag.HasFlag(Workings.Xml))
                    {
                        detail.XmlDocOneFileId = docOneIdStart == null ? null : docOneIdStart + docOneIdUsedQty;
                        docOneIdUsedQty++;
                    }
                }

                // Skip pdf and xml before valid e-Tax. Compare DocumentNo with IssueAssignedId and IssueDateTime
#pragma warning disable CA1309
                if (skipSignPdfPrinting && (!new string[] { "E", "S" }.Contains(header.Custom.Custom32) || 
                    !string.IsNullOrEmpty(header.Custom.Custom33) && header.ExchangedDocument.IssueDateTime != header.Custom.Custom33))
#pragma warning restore CA1309
                {
                    // Applies when skipSignPdfPrinting is on and either Custom32 is not E or S, or
                    // Custom33 is set and differs from the issue date text. Example: Custom32 E
                    // with an empty Custom33 is kept; Custom32 E with a different Custom33 is
                    // skipped; a null Custom32 is skipped. Skipped details skip RD, are completed
                    // as Success at once and count toward the task's SuccessQty.
                    SkipRd(detail);
                    detail.StatusId = Convert.ToInt32(JobStatus.Success);
                    detail.DateCompleted = ZonedDateTime.ZonedDateTimeHelper.Now;
                    task.SuccessQty++;
                }

                // Custom header fields are kept as JSON only when the company enables
                // ImportCustomData.
                if (company.EnabledFeatures.HasFlag(EnabledFeatures.ImportCustomData))
                {
                    detail.Custom = JsonConvertNoNull.SerializeObject(header.Custom, Formatting.None);
                }

                // The SkipRD action is matched exactly, including case, and only skips RD; the
                // status and SuccessQty stay as they are.
                if (delivery.DeliveryInfo.CustomAction == "SkipRD")
                {
                    SkipRd(detail);
                }

                AddTaskDetailItem(detail, task, documentNo, document);

                // The detail joins the task's collection, which the timeline loop reads after
                // saving, and is also added to the repository directly.
                task.JobTaskDetails.Add(detail);


                jobTaskDetailRepository.Add(detail);
            }
            return docOneIdUsedQty;
        }

        /// <summary>
        /// Each amount is parsed with the current culture and number style and assigned only when
        /// parsing succeeds. A null or malformed value leaves the field untouched instead of
        /// throwing. Discount comes from the trade allowance; the other three come from the
        /// monetary summation.
        /// </summary>
        private void UpdateJobTaskDetailPricing(JobTaskDetail detail, Header header)
        {
            if (decimal.TryParse(header.SpecifiedTradeSettlementHeaderMonetarySummation.TaxBasisTotalAmount, out var price))
            {
                detail.Price = price;
            }

            if (decimal.TryParse(header.SpecifiedTradeAllowance.ActualAmount, out var discount))
            {
                detail.Discount = discount;
            }

            if (decimal.TryParse(header.SpecifiedTradeSettlementHeaderMonetarySummation.TaxTotalAmount, out var vat))
            {

                detail.Vat = vat;
            }

            if (decimal.TryParse(header.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount, out var total))
            {
                detail.Total = total;
            }
        }

        /// <summary>
        /// Lines with an empty item Id are dropped before numbering, so Sequence counts only the
        /// kept lines, starting at 1. Example: ids A, empty, B give A sequence 1 and B sequence 2.
        /// Each item is mapped with AutoMapper and stamped with the task's EtaxNo, the company code
        /// and the document number.
        /// </summary>
        private void AddTaskDetailItem(JobTaskDetail detail, JobTask task, string documentNo, Document document)
        {
            var taskDetailItems = document.Details
                .Where(it => !string.IsNullOrEmpty(it.IncludedSupplyChainTradeLineItem.Id))
                .Select((docDetail, index) =>
                {
                    var newDetail = mapper.Map<JobTaskDetailItem>(docDetail);
                    newDetail.ETaxNo = task.EtaxNo;
                    newDetail.CompanyCode = task.CompanyCode;
                    newDetail.DocumentNo = documentNo;
                    newDetail.Sequence = index + 1;

                    return newDetail;
                })
                .ToList();

            foreach (var item in taskDetailItems)
            {
                detail.JobTaskDetailItems.Add(item);
            }
        }

        /// <summary>
        /// A simpler creation path that builds one detail per request from the first delivery and
        /// first document of each; the task starts as DataValid and the details as Start. It
        /// allocates no DocOne ids, publishes no customer events, writes no timeline and marks
        /// nothing as revised. Amounts use Convert.ToDecimal, so a malformed amount throws instead
        /// of being skipped. Returns whether the save wrote any row.
        /// </summary>
        public async Task<bool> AddTask(List<SendDataRequestModel> datas, string eTaxNo)
        {
            var token = datas[0].RawData.DeliveryModels[0].DeliveryInfo.TemplateToken;
            var template = await templateTokenRepository.GetByToken(token);
            var company = await companyRepository.GetByCompanyCode(template.CompanyCode);
            var product = await productRepository.GetCompanyProductByKey(template.CompanyCode, template.ProductCode, template.TemplateNo);
            var basePath = product.BasePath ?? company.BasePath;
            var dateFolder = ZonedDateTime.ZonedDateTimeHelper.Now.ToString("yyyyMMdd", CultureInfoHelper.CultureInfoEN);

            var task = new JobTask
            {
                EtaxNo = eTaxNo,
                CompanyCode = template.CompanyCode,
                ProductCode = template.ProductCode,
                TemplateNo = template.TemplateNo,
                JobType = false,
                CountFile = datas.Count,
                StatusId = Convert.ToInt32(JobStatus.DataValid),
                DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
                CreatedBy = "valdaRia System",
                DateModified = null,
                ModifiedBy = null,
                DateCompleted = null,
                ErrorMessage = null,
                SuccessQty = 0,
                FailQty = 0
            };

            foreach (var data in datas)
            {
                string conversationId = null;
                var delivery = data.RawData.DeliveryModels[0];
                // A conversation id is generated per request only for auto-sending companies, from
                // the first document's seller tax id.
                if (company.IsAutoSendRd)
                {
                    conversationId = transferRepository.GenerateConversationId(delivery.Documents[0].Header.SellerTradeParty.TaxId);
                }

                List<string> emails;
                if (delivery.DeliveryInfo.CustomEmailAddresses?.Count > 0)
                {
                    emails = delivery.DeliveryInfo.CustomEmailAddresses.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                }
                else
                {
                    emails = new List<string>();
                }
                if (!string.IsNullOrEmpty(delivery.DeliveryInfo.EmailAddress2))
                {
                    emails.Insert(0, delivery.DeliveryInfo.EmailAddress2);
                }

                if (!string.IsNullOrEmpty(delivery.DeliveryInfo.EmailAddress1))
                {
                    emails.Insert(0, delivery.DeliveryInfo.EmailAddress1);
                }

                // Unlike the other paths, an empty address list gives an empty string rather than
                // null, and the SMS number is stored without the 16-character cut.
                var email = string.Join(',', emails);
                var documentNo = delivery.Documents[0].Header.ExchangedDocument.Id;
                var documentType = delivery.Documents[0].Header.ExchangedDocument.TypeCode;
                var detail = new JobTaskDetail
                {
                    // Header
                    EtaxNo = task.EtaxNo,
                    CompanyCode = task.CompanyCode,
                    ProductCode = task.ProductCode,
                    TemplateNo = task.TemplateNo,
                    DocumentNo = documentNo,
                    DocumentType = documentType,
                    DateDocument = Convert.ToDateTime(delivery.Documents[0].Header.ExchangedDocument.IssueDateTime, CultureInfoHelper.CultureInfoEN),
                    SellerNo = delivery.Documents[0].Header.SellerTradeParty.Id,
                    SellerTaxNo = delivery.Documents[0].Header.SellerTradeParty.TaxId,
                    SellerName = delivery.Documents[0].Header.SellerTradeParty.Name,
                    BuyerNo = delivery.Documents[0].Header.BuyerTradeParty.Id ?? "",
                    BuyerTaxNo = delivery.Documents[0].Header.BuyerTradeParty.TaxId ?? "",
                    BuyerName = delivery.Documents[0].Header.BuyerTradeParty.Name ?? "",

                    // Payment
                    Price = Convert.ToDecimal(delivery.Documents[0].Header.SpecifiedTradeSettlementHeaderMonetarySummation.TaxBasisTotalAmount),
                    Vat = Convert.ToDecimal(delivery.Documents[0].Header.SpecifiedTradeSettlementHeaderMonetarySummation.TaxTotalAmount),
                    Total = Convert.ToDecimal(delivery.Documents[0].Header.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount),

                    // Auto
                    EmailAddress1 = email,
                    EmailAddress2 = null,
                    SmstelNo = delivery.DeliveryInfo.SMSTelNo1,
                    Pdfpassword = delivery.DeliveryInfo.Password == null ? null : EncryptionHelper.Encrypt(delivery.DeliveryInfo.Password),
                    Remark = delivery.Documents[0].Remark ?? "",
                    StatusId = Convert.ToInt32(JobStatus.Start),
                    Xmlpath = $"{basePath}\\temp\\{dateFolder}\\XML\\{task.TemplateNo}\\{documentType}\\{StringFormatHelper.ToSafeFileName(documentNo)}.xml",
                    ConversationId = conversationId,
                    DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
                    CreatedBy = "valdaRia System",
                };

                task.JobTaskDetails.Add(detail);
            }

            jobTaskRepository.Add(task);
            return await jobTaskRepository.SaveChangesAsync() > 0;
        }

        /// <summary>
        /// Returns true even when no task matches; the overload then does nothing and publishes
        /// nothing.
        /// </summary>
        public async Task<bool> UpdateStatusTask(string batchId, JobStatus status, string errorMessage = null)
        {
            var jobtask = await jobTaskRepository.GetAll().FirstOrDefaultAsync(w => w.EtaxNo == batchId);
            await UpdateStatusTask(jobtask, status, errorMessage);

            return true;
        }
        
        /// <summary>
        /// A null task is ignored. Below RejectedByRd, the status, modifier and time are set,
        /// DateCompleted is stamped on Success, and error messages are appended with no separator:
        /// A then B gives AB. Nothing is saved here. The status event is still published when the
        /// task was already final and left unchanged.
        /// </summary>
        public async Task UpdateStatusTask(JobTask jobTask, JobStatus status, string errorMessage = null)
        {
            if (jobTask == null)
            {
                return;
            }

            var dateNow = ZonedDateTime.ZonedDateTimeHelper.Now;
            // Only update while the job has not reached a final status
            if (jobTask.StatusId < (int)JobStatus.RejectedByRd)
            {
                jobTask.StatusId = Convert.ToInt32(status);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    if (jobTask.ErrorMessage == null)
                    {
                        jobTask.ErrorMessage = errorMessage;
                    }
                    else
                    {
                        jobTask.ErrorMessage += errorMessage;
                    }
                }
                jobTask.DateModified = dateNow;
                jobTask.ModifiedBy = systemName;

                if (status == JobStatus.Success)
                {
                    jobTask.DateCompleted = dateNow;
                }
            }
            // The event carries the requested status and message, not the stored ones; the two
            // differ when the guard above kept the old status.
            await eventBus.PublishAsync(new UpdateJobTaskStatusEvent(jobTask.EtaxNo, (int)status, errorMessage)
            {
                DateStatusUpdated = dateNow
            });
        }

        /// <summary>
        /// Task.Yield makes the method always complete asynchronously. The whole body, events
        /// included, runs only while the detail is below RejectedByRd, so a final detail is left
        /// alone and publishes nothing. DateCompleted is set only for Success with no error
        /// message.
        /// </summary>
        public async Task UpdateStatusTaskDetail(JobTaskDetail detail, JobStatus status, string errorMessage = null)
        {
            await Task.Yield();
            var dateNow = ZonedDateTime.ZonedDateTimeHelper.Now;
            // Only update while the detail has not reached a final status
            if (detail.StatusId < (int)JobStatus.RejectedByRd)
            {
                detail.StatusId = Convert.ToInt32(status);
                detail.DateModified = dateNow;
                detail.ModifiedBy = systemName;
                if (errorMessage != null)
                {
                    if (detail.ErrorMessage == null)
                    {
                        detail.ErrorMessage = errorMessage;
                    }
                    else
                    {
                        detail.ErrorMessage += errorMessage;
                    }
                }
                else if (status == JobStatus.Success)
                {
                    detail.DateCompleted = dateNow;
                }

                // Every accepted update publishes a detail status event. Final failures, above
                // RejectedByRd but not Success, also publish a failed stat event. Success
                // publishes a success stat event and a webhook event. Other statuses publish
                // nothing more.
                await eventBus.PublishAsync(new UpdateJobTaskDetailStatusEvent(detail, dateNow, errorMessage));

                // 9999 - success
                if (status > JobStatus.RejectedByRd && status != JobStatus.Success)
                {
                    // Fail
                    await eventBus.PublishAsync(new UpdateJobTaskStatEvent(detail.EtaxNo, false));
                }
                else if (status == JobStatus.Success)
                {
                    // Success
                    await eventBus.PublishAsync(new UpdateJobTaskStatEvent(detail.EtaxNo, true));
                    await eventBus.PublishAsync(new WebhookNotificationEvent(detail.EtaxNo, detail.DocumentNo, detail.CompanyCode, TransferEventType: WebhookEventType.Success), true); // for webhook

                }
            }
        }

        /// <summary>
        /// Updates every detail, then the task. A detail's message is the value whose key ends with
        /// its Xmlpath; for example, a key C:\data\temp\x.xml matches an Xmlpath of temp\x.xml.
        /// Details with no path or no matching key get null. The task gets the first entry the
        /// dictionary enumerates, whichever detail that belongs to. Always returns true.
        /// </summary>
        public async Task<bool> UpdateStatusTaskAndTaskDetail(JobTask jobTask, JobStatus status, Dictionary<string, string> errorMessages = null)
        {
            foreach (var detail in jobTask.JobTaskDetails)
            {
                string errorMessage = null;

                if (errorMessages?.Count > 0 && !string.IsNullOrEmpty(detail.Xmlpath))
                {
                    errorMessage = errorMessages.FirstOrDefault(it => it.Key.EndsWith(detail.Xmlpath)).Value;
                }

                await UpdateStatusTaskDetail(detail, status, errorMessage);
            }
            var errMessageFirst = errorMessages?.Count > 0 ? errorMessages.FirstOrDefault().Value : null;
            await UpdateStatusTask(jobTask, status, errMessageFirst);
            return true;
        }

        /// <summary>
        /// The details are updated only when the repository returns the cancelled task. A null
        /// result returns false without touching them.
        /// </summary>
        public async Task<bool> CancelTaskById(string eTaxNo)
        {
            var respTask = await jobTaskRepository.UpdateJobStatusByJobNo(eTaxNo, JobStatus.Canceled); //9990 = Job has been cancel

            if (respTask == null)
            {
                return false;
            }

            return await jobTaskDetailRepository.UpdateJobStatusByJobNo(eTaxNo, JobStatus.Canceled);
        }

        /// <summary>
        /// Returns untracked details of the task whose status number is below Success, in whatever
        /// order the database returns them.
        /// </summary>
        public Task<List<JobTaskDetail>> GetNonSuccessJobTaskDetailAsync(string eTaxNo)
        {
            return jobTaskDetailRepository.GetAll().AsNoTracking().Where(it => it.EtaxNo == eTaxNo && it.StatusId < (int)JobStatus.Success)
                        .ToListAsync();
        }

        /// <summary>
        /// Writes a manually supplied task, its mapped details and their mapped states through
        /// separate add calls and one SaveChangesAsync, then publishes a report date event. A null
        /// input does nothing, and missing detail or state lists are skipped.
        /// </summary>
        public async Task AddJobTaskManualAsync(JobTaskManualDto task)
        {
            if (task == null)
            {
                return;
            }

            // Map job task

            var job = mapper.Map<JobTask>(task);
            await dbContext.JobTasks.AddAsync(job);

            // Map job task detail
            var details = task.JobTaskDetails;
            if (details?.Count > 0)
            {
                var mappedDetails = mapper.Map<List<JobTaskDetail>>(details);
                await dbContext.JobTaskDetails.AddRangeAsync(mappedDetails);

                // Map State
                var states = details.Where(w => w.JobTaskDetailStates != null).SelectMany(s => s.JobTaskDetailStates).ToList();
                if (states?.Count > 0)
                {
                    var mappedStates = mapper.Map<List<JobTaskDetailState>>(states);
                    await dbContext.JobTaskDetailStates.AddRangeAsync(mappedStates);
                }
            }

            await dbContext.SaveChangesAsync();

            await eventBus.PublishAsync(new UpdateReportDateDocumentEvent(task.CompanyCode, task.EtaxNo));
        }

        /// <summary>
        /// Loads every task with this JobOrderNo together with its details, sets all of them to
        /// Canceled with one timestamp, sets every detail's RD status to Skip, and saves once.
        /// Report events for all tasks are then published concurrently and awaited together. No
        /// matching tasks means no save and no events.
        /// </summary>
        public async Task CancelJobTaskManualAsync(string jobOrderNo)
        {
            var jobTasks = await (from f in dbContext.JobTasks.Where(w => w.JobOrderNo == jobOrderNo)
                                  .Include(i => i.JobTaskDetails)
                                  select f).ToListAsync();
            if (!jobTasks.Any())
            {
                return;
            }

            var dateNow = ZonedDateTime.ZonedDateTimeHelper.Now;
            jobTasks.ForEach(f =>
            {
                f.StatusId = (int)JobStatus.Canceled;
                f.DateModified = dateNow;
            });

            jobTasks.SelectMany(s => s.JobTaskDetails).ToList().ForEach(f =>
            {
                f.StatusId = (int)JobStatus.Canceled;
                f.DateModified = dateNow;
                f.RdstatusId = (int)TransferRdStatus.Skip;
            });

            await dbContext.SaveChangesAsync();
            var jobTaskTasks = jobTasks.Select(jobTask =>
                eventBus.PublishAsync(new UpdateReportDateDocumentEvent(jobTask.CompanyCode, jobTask.EtaxNo)));
            await Task.WhenAll(jobTaskTasks);
        }

        /// <summary>
        /// True when the repository reports at least one row updated.
        /// </summary>
        public async Task<bool> UpdateJobTaskDateRegenerateAsync(string etaxNo)
        {
            return (await jobTaskRepository.UpdateJobTaskDateRegenerateAsync(etaxNo)) > 0;
        }

        /// <summary>
        /// retrun list of jobtask that have job taskdetail with status success (9999)
        /// </summary>
        /// <param name="reGenerateDocument"></param>
        /// <returns></returns>
        public async Task<List<JobTask>> GetJobTasksByCompanyCode(ReGenerateDocumentDto reGenerateDocument)
        {
            return await jobTaskRepository.GetJobTasksByCompanyCode(reGenerateDocument);
        }

        /// <summary>
        /// Like UpdateStatusTaskAndTaskDetail, but the same message goes to every detail and to the
        /// task, so it is appended once to each. Details are updated first.
        /// </summary>
        public async Task<bool> UpdateStatusTaskAndTaskDetailAsync(JobTask jobTask, JobStatus status, string errorMessage = null)
        {
            foreach (var detail in jobTask.JobTaskDetails)
            {
                await UpdateStatusTaskDetail(detail, status, errorMessage);
            }
            await UpdateStatusTask(jobTask, status, errorMessage);
            return true;
        }

        /// <summary>
        /// Sets the detail's RD status to ReProcess and then regenerates its XML. The calls are
        /// awaited in turn, so an exception from the first stops the second.
        /// </summary>
        public async Task HandleRegenerateXmlAsync(string etaxNo, string documentNo)
        {
            _logger.LogInformation($"[HandleRegenerateXmlAsync] EtaxNo: {etaxNo}, DocumentNo: {documentNo}");

            await _jobTaskDetailService.UpdateRDStatusAsync(etaxNo, documentNo, TransferRdStatus.ReProcess);
            await _xmlService.ReGenerateXml(etaxNo, documentNo);
        }

        /// <summary>
        /// The second creation path; the caller supplies the company, product, template, task and
        /// DocOne settings on creationContext. The change tracker is cleared first so that entities
        /// left tracked by earlier work are not written by this save. Any exception, including one
        /// from the timeline insert after the save, becomes IsSuccess false with its message, so a
        /// failed result does not mean nothing was saved.
        /// </summary>
        public async Task<AddTransactionByJobTaskResultDto> AddTransactionsByJobTaskAsync(AddTransactionByJobTaskDto creationContext, DataImportModel data, EventUserImportModel userImportModel = null)
        {
            var result = new AddTransactionByJobTaskResultDto();

            try
            {
                dbContext.ChangeTracker.Clear();

                creationContext.CreatedByUser = GetUserCreate(userImportModel,systemUser.UserId);

                await AddTaskDetailAsync(creationContext, data);
                await jobTaskRepository.SaveChangesAsync();
                // Clearing after the save detaches the task graph, while its JobTaskDetails
                // collection stays in memory for the timeline step.
                jobTaskRepository.ClearChangeTracker(creationContext.JobTask);

                await InsertTimelineAsync(creationContext, userImportModel);
            }
            catch (Exception e)
            {
                result.Message = e.Message;
                result.IsSuccess = false;
                return result;
            }

            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// Collects timeline entries and writes them in one bulk call, or writes none when the task
        /// has no details. A revise detail adds two entries: a Revised entry for the referenced
        /// document number, carrying this detail's EtaxNo, document type and company, and a Revise
        /// entry for itself. Every other detail adds one System entry.
        /// </summary>
        private async Task InsertTimelineAsync(AddTransactionByJobTaskDto creationContext, EventUserImportModel userImportModel = null)
        {
            var timelineEntries = new List<TimelineEntryCreationDto>();

            foreach (var detail in creationContext.JobTask.JobTaskDetails)
            {
                var eventType = EventHistoryType.System;


                // Add E-Revise source
                if (!string.IsNullOrWhiteSpace(detail.RefDocumentNo))
                {
                    eventType = EventHistoryType.Revise;
                    timelineEntries.Add(new TimelineEntryCreationDto
                    {
                        EtaxNo = detail.EtaxNo,
                        DocumentNo = detail.RefDocumentNo,
                        DocType = detail.DocumentType,
                        CompanyCode = detail.CompanyCode,
                        HistoryType = EventHistoryType.Revised,
                        RefEtaxNo = detail.EtaxNo,
                        RefDocumentNo = detail.DocumentNo,
                        UserImportModel = userImportModel
                    });
                   
                }

                timelineEntries.Add(new TimelineEntryCreationDto
                {
                    EtaxNo = detail.EtaxNo,
                    DocumentNo = detail.DocumentNo,
                    DocType = detail.DocumentType,
                    CompanyCode = detail.CompanyCode,
                    HistoryType = eventType,
                    RefDocumentNo = detail.RefDocumentNo,
                    UserImportModel = userImportModel
                });
            }

            if (timelineEntries.Any())
            {
                await jobTaskDetailHistoryService.InsertTimelineBulkAsync(timelineEntries);
            }
        }

        /// <summary>
        /// Sets the DocOne flag, base path and date folder on the context once. For each delivery
        /// it then overwrites the context's delivery, revise flag, recipients, SMS number,
        /// reference number and delivery method before handling the documents. The mapping and the
        /// property setup read these per-delivery values, so they must be set before
        /// AddTaskDetailByDocumentAsync runs.
        /// </summary>
        private async Task AddTaskDetailAsync(AddTransactionByJobTaskDto creationContext, DataImportModel data)
        {
            creationContext.IsDocOne = creationContext.Product.IsDocOne ?? creationContext.Company.IsDocOne;
            creationContext.BasePath = creationContext.Product.BasePath ?? creationContext.Company.BasePath;
            creationContext.DateFolder = ZonedDateTime.ZonedDateTimeHelper.Now.ToString("yyyyMMdd", CultureInfoHelper.CultureInfoEN);

            foreach (var delivery in data.DeliveryModels)
            {
                var deliveryInfo = delivery.DeliveryInfo;
                creationContext.Delivery = delivery;
                // The revise flag is reset for each delivery, so only a delivery that asks for
                // revise marks existing documents as revised.
                creationContext.IsRevisExitDocument = false;
                // The comparison is ordinal and ignores case, so a null action is simply not
                // equal.
                if (creationContext.Company.EnabledFeatures.HasFlag(EnabledFeatures.PostEReviseAllow) &&
                    string.Equals(deliveryInfo.CustomAction, "revise", StringComparison.OrdinalIgnoreCase))
                {
                    creationContext.IsRevisExitDocument = true;
                }

                // Addresses are ordered 1, 2, then the non-blank custom ones, and Distinct runs
                // over the whole list. Example: a, no second address and custom [a, b] give a,b.
                // No addresses give an empty string.
                var emails = new List<string>();
                if (!string.IsNullOrWhiteSpace(deliveryInfo.EmailAddress1))
                {
                    emails.Add(deliveryInfo.EmailAddress1);
                }
                if (!string.IsNullOrWhiteSpace(deliveryInfo.EmailAddress2))
                {
                    emails.Add(deliveryInfo.EmailAddress2);
                }
                if (deliveryInfo.CustomEmailAddresses?.Any() == true)
                {
                    emails.AddRange(deliveryInfo.CustomEmailAddresses.Where(e => !string.IsNullOrWhiteSpace(e)));
                }
                creationContext.Email = string.Join(',', emails.Distinct());

                // Cut to at most 16 characters; null stays null.
                creationContext.SmsTelNo = deliveryInfo.SMSTelNo1?.Substring(0, Math.Min(16, deliveryInfo.SMSTelNo1.Length));
                creationContext.RefDocumentNo = delivery.RefDocumentNo;

                // Delivery Method
                creationContext.DeliveryMethod = DocumentDeliveryMethods.None;
                if (deliveryInfo.eDeliveryType == "1")
                {
                    creationContext.DeliveryMethod |= DocumentDeliveryMethods.EReceipt;
                }

                if (deliveryInfo.IsAlertbySMS == "1")
                {
                    creationContext.DeliveryMethod |= DocumentDeliveryMethods.SMSNotify;
                }

                await AddTaskDetailByDocumentAsync(creationContext, delivery.Documents);
            }
        }

        /// <summary>
        /// For each document: matches the seller profile, computes auto-send data, handles a
        /// revise, maps the detail, request log and customer, then fills the remaining properties
        /// and registers the detail. The seller tax id is split with length checks: null becomes
        /// empty, the main id is its first 13 characters when it is long enough, and the branch is
        /// its last 5 when it has at least 5. Example: an 18-character id gives 13 plus 5.
        /// </summary>
        private async Task AddTaskDetailByDocumentAsync(AddTransactionByJobTaskDto creationContext, List<Document> documents)
        {
            string conversationId = null;
            foreach (var document in documents)
            {
                var header = document.Header;

                // Seller and buyer
                string sellerTaxId = header.SellerTradeParty.TaxId ?? string.Empty;

                string sellerTaxIdMain = sellerTaxId.Length >= 13 ? sellerTaxId.Substring(0, 13) : sellerTaxId;
                string sellerBranchCode = sellerTaxId.Length < 5 ? string.Empty :
                                          sellerTaxId.Substring(sellerTaxId.Length - 5, 5);

                // The branch must match unless the tax id was too short to have one; the fallback
                // matches on the main id alone.
                var companyProfile = creationContext.CompanyProfiles.FirstOrDefault(f =>
                    f.TaxId == sellerTaxIdMain && (string.IsNullOrEmpty(sellerBranchCode) || f.BranchNo == sellerBranchCode))
                    ?? creationContext.CompanyProfiles.FirstOrDefault(f => f.TaxId == sellerTaxIdMain);

                var dateDocument = Convert.ToDateTime(header.ExchangedDocument.IssueDateTime, CultureInfoHelper.CultureInfoEN);
                // The auto-send date starts as the local clock and is replaced only when the
                // company auto-sends and a profile matched. The conversation id is generated for
                // auto-sending companies even when no profile matched.
                DateTime? dateAutoSendRd = DateTime.Now;
                if (creationContext.Company.IsAutoSendRd)
                {
                    conversationId = transferRepository.GenerateConversationId(sellerTaxId);
                    if (companyProfile != null)
                    {
                        dateAutoSendRd = companyProfileRepository.GetDateAutoSendRD(ZonedDateTime.ZonedDateTimeHelper.Now, dateDocument, companyProfile, 10);
                    }
                }

                // RefDocument
                var documentNo = header.ExchangedDocument.Id;
                var documentType = header.ExchangedDocument.TypeCode;
                DateTime? refDocumentDate = null;

                if (!string.IsNullOrWhiteSpace(header.AdditionalReferencedDocument.IssueAssignedId))
                {
                    // The header's reference number is written to the shared context, so it stays
                    // there for later documents of the same delivery until the next delivery
                    // resets it.
                    creationContext.RefDocumentNo = header.AdditionalReferencedDocument.IssueAssignedId;

                    if (DateTime.TryParse(header.AdditionalReferencedDocument.IssueDateTime, out var refDt))
                    {
                        refDocumentDate = refDt;
                    }
                }

                if (creationContext.IsRevisExitDocument)
                {
                    await jobTaskDetailRepository.UpdateStatusToReviseByDocumentNo(
                        documentNo, creationContext.TemplateToken.CompanyCode,
                        creationContext.TemplateToken.ProductCode, creationContext.TemplateToken.TemplateNo);
                }

                // The detail is mapped from the context, with the per-document values handed over
                // as Items. The mapping reads these values by key, so the keys and value types
                // here must stay in step with it.
                var detail = mapper.Map<JobTaskDetail>(creationContext, opt =>
                {
                    opt.Items["Ctx"] = creationContext;
                    opt.Items["ConversationId"] = conversationId;
                    opt.Items["DocumentNo"] = documentNo;
                    opt.Items["DocumentType"] = documentType;
                    opt.Items["DateDocument"] = dateDocument;
                    opt.Items["Header"] = header;
                    opt.Items["DateAutoSendRd"] = dateAutoSendRd;
                    opt.Items["RefDocumentDate"] = refDocumentDate;
                });

                // A request log entry is mapped from the new detail plus the document, delivery
                // info and group id. It is attached to the detail so that it is saved with it.
                var requestLogDetail = mapper.Map<RequestLogDetail>(detail, opt =>
                {
                    opt.Items["Document"] = document;
                    opt.Items["DeliveryInfo"] = creationContext.Delivery?.DeliveryInfo;
                    opt.Items["GroupId"] = creationContext.GroupId;
                });
                var customer = mapper.Map<Customer>(creationContext, opt =>
                {
                    opt.Items["Detail"] = detail;
                    opt.Items["Header"] = header;
                }); 

                // As in the other path, the customer is published as an event before anything is
                // saved.
                await eventBus.PublishAsync(new AddOrUpdateCustomerEvent(customer));

                // Property setup runs after mapping, so its assignments win. The items, the
                // request log, the task collection and the repository follow.
                SetupJobTaskDetailProperties(detail, creationContext, header, document);
                AddTaskDetailItem(detail, creationContext.JobTask, documentNo, document);
                detail.RequestLogDetails.Add(requestLogDetail);
                creationContext.JobTask.JobTaskDetails.Add(detail);
                jobTaskDetailRepository.Add(detail);

                // Email and SMS are cleared after the first document, so only that document of a
                // delivery carries the delivery's recipients. The next delivery sets them again.
                creationContext.Email = null;
                creationContext.SmsTelNo = null;
            }
        }

        /// <summary>
        /// Overrides the amounts that parse, allocates DocOne ids, copies Purpose and Remark,
        /// applies the skip rules, and stores custom data when the company enables it.
        /// </summary>
        private void SetupJobTaskDetailProperties(JobTaskDetail detail, AddTransactionByJobTaskDto ctx, Header header, Document document)
        {

            if (decimal.TryParse(header.SpecifiedTradeSettlementHeaderMonetarySummation.TaxBasisTotalAmount, out var price))
            {
                detail.Price = price;
            }

            if (decimal.TryParse(header.SpecifiedTradeAllowance.ActualAmount, out var discount))
            {
                detail.Discount = discount;
            }

            if (decimal.TryParse(header.SpecifiedTradeSettlementHeaderMonetarySummation.TaxTotalAmount, out var vat))
            {
                detail.Vat = vat;
            }

            if (decimal.TryParse(header.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount, out var total))
            {
                detail.Total = total;
            }

            // DocOne Properties
            if (ctx.IsDocOne)
            {
                // The post-increment uses the counter's current value and then advances it on the
                // context, so ids continue across deliveries. Example: start 500, counter 0, with
                // Pdf and Xml gives Pdf id 500, Xml id 501 and a counter of 2.
                if (ctx.WorkingFlag.HasFlag(Workings.Pdf))
                {
                    detail.PdfDocOneFileId = ctx.DocOneIdStart + ctx.DocOneIdUsedQty++;
                }
                if (ctx.WorkingFlag.HasFlag(Workings.Xml))
                {
                    detail.XmlDocOneFileId = ctx.DocOneIdStart + ctx.DocOneIdUsedQty++;
                }
            }

            // A company with Skip Sign must set RD Skipped or Success. These rules come from the business
            // Relayed here, unsure how technically best to implement. Although this is testable.
            // "custom32" is the "ใบแนบท้าย", if these flags changing, it means it's not reserved and we skip.
            bool hasSkipSign = ctx.Delivery?.DeliveryInfo?.CustomAction == "SkipRD";
            // The same test as in the first creation path: Custom32 is outside E and S, or
            // Custom33 is set and differs from the issue date text.
            bool isWrongDate = (!new[] { "E", "S" }.Contains(header.Custom.Custom32) ||
                               !string.IsNullOrEmpty(header.Custom.Custom33) && header.ExchangedDocument.IssueDateTime != header.Custom.Custom33);
            bool skip = ctx.SkipSignPdfPrinting && isWrongDate;

            if (!string.IsNullOrWhiteSpace(header.ExchangedDocument.Purpose))
            {
                detail.Purpose = header.ExchangedDocument.Purpose;
            }

            detail.Remark = document.Remark;

            // Either rule skips RD and clears Xmlpath. Only the skipSignPdfPrinting rule also
            // marks the detail Success, stamps DateCompleted and counts it in the task's
            // SuccessQty. Example: the SkipRD action with a matching date only skips RD.
            if (skip || hasSkipSign)
            {
                SkipRd(detail);
                if (skip)
                {
                    detail.StatusId = (int)JobStatus.Success;
                    detail.DateCompleted = ZonedDateTime.ZonedDateTimeHelper.Now;
                    ctx.JobTask.SuccessQty++;
                }
            }

            if (ctx.Company.EnabledFeatures.HasFlag(EnabledFeatures.ImportCustomData))
            {
                detail.Custom = JsonConvertNoNull.SerializeObject(header.Custom, Formatting.None);
            }
        }

        /// <summary>
        /// With no current user id, the import user type decides: External and the other named
        /// import type map to fixed labels, and any other type uses the import UserId, or
        /// systemName when that is null. An admin user is recorded as systemName, and any other
        /// user by their own id.
        /// </summary>
        private string GetUserCreate(EventUserImportModel userImportModel = null, string UserId ="")
        {
            string createdByUser;
            if (string.IsNullOrWhiteSpace(systemUser.UserId))
            {
                createdByUser = userImportModel?.UserType switch
                {
                    UserHistoryType.External => "D365BusinessCentral",
                    UserHistoryType.FlowAccount => "FlowAccount",
                    _ => userImportModel?.UserId ?? systemName
                };
            }
            else if (systemUser.AccessLevel == (int)AccessLevel.Admin)
            {
                createdByUser = systemName;
            }
            else
            {
                createdByUser = systemUser.UserId;
            }
            return createdByUser;
        }
    }
}
