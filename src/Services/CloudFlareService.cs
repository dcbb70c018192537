/*
 * Finds the XML and PDF files stored for one document and returns their bytes together. The
 * document record is looked up by e-tax number and document number, optionally narrowed by company
 * code, and its company and product are then loaded. A base file name comes from the PDF name
 * format and has any document-type prefix removed. It is combined with the XML name format to
 * build candidate names under OutBox/Daily/<creation date>/XML and PDF. XML is tried by exact name
 * and then by listing the folder, PDF by exact name only, and the result is null unless both are
 * found.
 */
using Exceptionless;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;

namespace valdaRia.Core.Application.Services
{
    /// <summary>
    /// Holds only the dependencies injected in the constructor; no state is kept between calls.
    /// </summary>
    public class CloudFlareService : ICloudFlareService
    {
        private readonly IOptionsSnapshot<AppSettings> _appSettingsOptions;
        /// <summary>
        /// Value is read once at construction; GetPdfFilePath uses it to build the local folder
        /// path.
        /// </summary>
        private readonly AppSettings _appSettings;
        private readonly IStorageProviderFactory _storageProviderFactory;
        private readonly IJobTaskDetailRepository _jobTaskDetailRepository;
        private readonly ICompanyRepository _companyRepository;
        private readonly IProductRepository _productRepository;

        public CloudFlareService(IJobTaskDetailRepository jobTaskDetailRepository,
            ICompanyRepository companyRepository,
            IProductRepository productRepository,
            IStorageProviderFactory storageProviderFactory,
            IOptionsSnapshot<AppSettings> appSettingsOptions)
        {
            _jobTaskDetailRepository = jobTaskDetailRepository;
            _companyRepository = companyRepository;
            _productRepository = productRepository;
            _storageProviderFactory = storageProviderFactory;
            _appSettings = appSettingsOptions.Value;
            _appSettingsOptions = appSettingsOptions;
        }

        /// <summary>
        /// Returns null when no detail or company matches, or when either the XML or the PDF cannot
        /// be read with non-empty content.
        /// </summary>
        public async Task<CloudFlareFileInfo> GetCloudFlareFile(string eTaxNo, string documentNo, string companyCode)
        {
            // GetRequiredEntities returns nulls for whatever could not be loaded; product may be
            // null even when the other two exist.
            var (detail, company, product) = await GetRequiredEntities(eTaxNo, documentNo, companyCode);
            if (detail == null || company == null)
                return null;

            // A new storage provider is created for the company on every call, using the Static
            // prefix.
            var storageService = await _storageProviderFactory.CreateStorageProviderAsync(company, StorageR2PreFix.Static.ToString());
            
            // Tính toán tên file cơ bản
            var pdfFileName = Path.GetFileNameWithoutExtension(Path.GetFileName(GetPdfFilePath(detail, company, product)));
            // Example: a PDF named INV_ABC123.pdf with DocumentType INV gives base ABC123; this
            // prefix check is case-sensitive.
            var baseFileName = pdfFileName;
            
            if (pdfFileName.StartsWith(detail.DocumentType + "_"))
            {
                baseFileName = pdfFileName.Substring((detail.DocumentType + "_").Length);
            }

            // Lấy định dạng tên file XML (Product -> Company -> Default)
            var xmlNameFormat = product?.XmlNameFormat ?? company?.XmlNameFormat ?? "{{Name}}";

            // Ngày chứng từ dùng để định dạng tên file
            var documentDate = detail.DateDocument.ToString("yyyyMMdd");
            
            // Danh sách các tên file cần tìm (Candidates) - Dựa vào thư mục date
            var xmlCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                baseFileName + ".xml",              
                detail.DocumentType + "_" + baseFileName + ".xml"  
            };
            
            // Thêm các ứng viên dựa trên XmlNameFormat hiện hành (CẢ raw và safe)
            try 
            {
                // If formatting throws, the error is reported and only the two base-name
                // candidates remain.
                var formattedName = StringFormatHelper.FormatFileName(xmlNameFormat, detail, documentDate, detail.DocumentNo, false);
                if (!string.IsNullOrEmpty(formattedName))
                {
                    // Both the raw and the sanitized names are added; the case-insensitive set
                    // drops them as one entry when they differ only in case.
                    var safeName = StringFormatHelper.ToSafeFileName(formattedName);
                    xmlCandidates.Add(formattedName + ".xml");
                    xmlCandidates.Add(safeName + ".xml");

                    // Adds prefixed forms only when the formatted name does not already carry the
                    // document-type prefix, ignoring case.
                    if (!formattedName.StartsWith(detail.DocumentType + "_", StringComparison.OrdinalIgnoreCase))
                    {
                        xmlCandidates.Add(detail.DocumentType + "_" + formattedName + ".xml");
                        xmlCandidates.Add(detail.DocumentType + "_" + safeName + ".xml");
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().Submit();
            }

            // Danh sách tên PDF...
            var pdfPatterns = new[]
            {
                baseFileName + ".pdf",
                detail.DocumentType + "_" + baseFileName + ".pdf"
            };

            // Lấy ngày tạo file để làm đường dẫn
            var datePath = detail.DateCreated.ToString("yyyyMMdd");

            // These are folder paths, not file paths, and they are set whether or not any file is
            // found.
            var result = new CloudFlareFileInfo
            {
                XmlPath = Path.Combine("OutBox", "Daily", datePath, "XML"),
                PdfPath = Path.Combine("OutBox", "Daily", datePath, "PDF")
            };

            // 1. Duyệt qua các Candidates (Tìm Exact Match)
            foreach (var pattern in xmlCandidates)
            {
                // HashSet enumeration order is not specified, so when several candidates exist the
                // one read first wins.
                string cloudFlarePath = Path.Combine("OutBox", "Daily", datePath, "XML", pattern);
                var fileInfo = new StorageFileInfo(cloudFlarePath);
                try 
                {
                    // Fills fileInfo.Content; any exception is swallowed and the next candidate is
                    // tried.
                    await storageService.ReadFileAsync(fileInfo);
                    // A file with empty content counts as not found.
                    if (fileInfo.Content.Length > 0)
                    {
                        result.XmlContent = fileInfo.Content.ToArray();
                        result.XmlFilename = pattern;
                        break; // Tìm thấy -> Dừng
                    }
                }
                catch { }
            }

            // 2. Nếu Exact Match thất bại -> Thử Scan Directory (Chỉ list những file có trong folder date)
            if (result.XmlContent == null)
            {
                try 
                {
                    // List all files in the date folder
                    var allFilesInDate = await storageService.GetFilesAsync(Path.Combine("OutBox", "Daily", datePath, "XML"));
                    
                    // A null or empty listing leaves XmlContent null, which makes the method
                    // return null later.
                    if (allFilesInDate != null && allFilesInDate.Any())
                    {
                        // A file whose name is a candidate in any case or with any extension. A name
                        // that only contains a candidate belongs to another document.
                        var match = allFilesInDate.FirstOrDefault(f => 
                            xmlCandidates.Contains(f.Name) || 
                            xmlCandidates.Contains(f.FileNameWithoutExtension + f.FileExtension) ||
                            xmlCandidates.Contains(f.FileNameWithoutExtension + ".xml") ||
                            xmlCandidates.Any(c => string.Equals(f.FileNameWithoutExtension, Path.GetFileNameWithoutExtension(c), StringComparison.OrdinalIgnoreCase)));

                        // Only the first listed match is read; if its content is empty, no other
                        // match is tried.
                        if (match != null)
                        {
                            // Reads from the path the listing reported, which may differ in case
                            // or extension from every candidate.
                            var matchedFileInfo = new StorageFileInfo(match.Path);
                            await storageService.ReadFileAsync(matchedFileInfo);
                            if (matchedFileInfo.Content.Length > 0)
                            {
                                result.XmlContent = matchedFileInfo.Content.ToArray();
                                result.XmlFilename = match.Name;
                            }
                        }
                    }
                }
                catch(Exception ex) 
                { 
                    ex.ToExceptionless().Submit();
                }
            }

            // 3. PDF
            foreach (var pattern in pdfPatterns)
            {
                // PDFs are only tried by exact path in the PDF folder; there is no directory scan
                // fallback.
                string pdfCFPath = Path.Combine("OutBox", "Daily", datePath, "PDF", pattern);
                var pdfInfo = new StorageFileInfo(pdfCFPath);
                try 
                {
                    await storageService.ReadFileAsync(pdfInfo);
                    if (pdfInfo.Content.Length > 0)
                    {
                        result.PdfContent = pdfInfo.Content.ToArray();
                        result.PdfFileName = pattern;
                        break;
                    }
                }
                catch { }
            }

            // Logged on every call that gets this far, before the completeness check, so failed
            // lookups are logged too.
            ExceptionlessClient.Default.CreateLog("[GetCloudFlareFile] - " + company.CompanyCode)
                .SetProperty("Xml Path Found", result.XmlPath ?? "Not Found")
                .SetProperty("Pdf Path Found", result.PdfPath ?? "Not Found")
                .Submit();
            
            // Chỉ trả về khi có đủ cả 2 loại file
            if (result.XmlContent == null || result.PdfContent == null)
                return null;
                
            // Both contents are set here; the file names are the candidate or listed names that
            // matched.
            return result;
        }

        /// <summary>
        /// Requires a non-null company; the caller only uses the file name part of the returned
        /// path.
        /// </summary>
        private string GetPdfFilePath(JobTaskDetail detail, Company company, Product product)
        {
            var basePath = product?.BasePath ?? company.BasePath;
            // Creation date as yyyyMMdd, e.g. 20240115, forms the date folder under the product or
            // company base path.
            var folder = _appSettings.CreatePath(basePath, detail.DateCreated.ToString("yyyyMMdd"));

            // The product format wins over the company format, and {{Name}} is used when neither
            // is set.
            var nameFormat = product?.PdfNameFormat ?? company.PdfNameFormat ?? "{{Name}}";
            var fileName = StringFormatHelper.FormatFileName(nameFormat, detail, null, null, true);
            // Details created at or before a fixed cutoff that have a RefDocumentNo use that
            // number, sanitized, as the name instead of the format.
            if (detail.DateCreated <= new DateTime(2025, 3, 5, 3, 42, 56, DateTimeKind.Local) && !string.IsNullOrEmpty(detail.RefDocumentNo))
            {
                fileName = StringFormatHelper.ToSafeFileName(detail.RefDocumentNo);
            }

            return Path.Combine(folder, "PDF", fileName + ".pdf");
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns a completed task.
        /// </summary>
        private async Task<JobTaskDetail> GetJobTaskDetail(string eTaxNo, string documentNo, string companyCode)
        {
            var filter = LinqKit.PredicateBuilder.New<JobTaskDetail>(w => w.EtaxNo == eTaxNo && w.DocumentNo == documentNo);
            // An empty or null companyCode matches details of any company with the given numbers.
            if (!string.IsNullOrEmpty(companyCode)) filter = filter.And(w => w.CompanyCode == companyCode);

            // Without an ordering, FirstOrDefault returns whichever matching row the query yields
            // first; AsNoTracking keeps the entity out of the context.
            return _jobTaskDetailRepository.GetAll().AsNoTracking().FirstOrDefault(filter);
        }

        /// <summary>
        /// Stops at the first missing entity and returns what was loaded so far, with the rest as
        /// null.
        /// </summary>
        private async Task<(JobTaskDetail detail, Company company, Product product)> GetRequiredEntities(string eTaxNo, string documentNo, string companyCode)
        {
            JobTaskDetail detail = await GetJobTaskDetail(eTaxNo, documentNo, companyCode).ConfigureAwait(false);
            if (detail == null) return (null, null, null);

            var company = await _companyRepository.GetByIdAsync(detail.CompanyCode).ConfigureAwait(false);
            if (company == null) return (detail, null, null);

            // Product is keyed by product code plus template number and may be null; callers then
            // fall back to company settings.
            var product = await _productRepository.GetByIdAsync(detail.ProductCode, detail.TemplateNo).ConfigureAwait(false);
            return (detail, company, product);
        }
    }
}
