/*
 * Handles company records for a portal and a data grid: listing, creating, reading a company's
 * setup progress, exporting a spreadsheet, and two flag updates. Creation is the longest path. It
 * rejects a repeated tax id and client id pair, takes a new company code from the repository, and
 * reads default paths and settings from master-type configuration. It then stores the company and,
 * keyed by that code, adds a profile when an address is given, a default product, a template token
 * and a storage provider. The other methods mostly forward to repositories and wrap the result in
 * a ResponseMessage, or return an Excel workbook built in memory.
 */
using AutoMapper;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;
using Exceptionless.Logging;
using OfficeOpenXml.Style;
using OfficeOpenXml;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ZonedDateTime;
using OfficeOpenXml.Drawing;

namespace valdaRia.Core.Application.Services;

public class CompanyV2Service : ICompanyV2Service
{
    private readonly ICompanyV2Repository companyRepository;
    private readonly IProductRepository productRepository;
    private readonly ITemplateTokenRepository templateTokenRepository;
    private readonly ICompanyStorageProviderRepository storageProviderRepository;
    /// <summary>
    /// Turns stored entities into the CompanyViewModel and CurrentViewModel shapes returned to
    /// callers.
    /// </summary>
    private readonly IMapper mapper;
    /// <summary>
    /// Source of the default settings that company creation reads by config key.
    /// </summary>
    private readonly IMasterTypeRepository masterTypeRepository;
    private readonly ICompanyProfileRepository companyProfileRepository;
    private readonly IJobTaskDetailRepository jobTaskDetailRepository;
    private readonly ISystemUser systemUser;

    public CompanyV2Service(
        ICompanyV2Repository companyRepository,
        IProductRepository productRepository,
        ITemplateTokenRepository templateTokenRepository,
        IMapper mapper,
        IMasterTypeRepository masterTypeRepository,
        ICompanyStorageProviderRepository storageProviderRepository,
        ICompanyProfileRepository companyProfileRepository,
        IJobTaskDetailRepository jobTaskDetailRepository,
        ISystemUser systemUser
        )
    {
        this.companyRepository = companyRepository;
        this.productRepository = productRepository;
        this.templateTokenRepository = templateTokenRepository;
        this.mapper = mapper;
        this.masterTypeRepository = masterTypeRepository;
        this.storageProviderRepository = storageProviderRepository;
        this.companyProfileRepository = companyProfileRepository;
        this.jobTaskDetailRepository = jobTaskDetailRepository;
    }

    /// <summary>
    /// Passes the grid query straight to the repository and wraps whatever comes back in a
    /// successful ResponseMessage; nothing is checked here.
    /// </summary>
    public async Task<ResponseMessage> GetCompanies(MuiDataGridQueryOption adapterRequest)
    {
        var companies = await companyRepository.GetAll(adapterRequest);
        return new ResponseMessage(companies);
    }

    /// <summary>
    /// Same shape as GetCompanies; keyword defaults to an empty string, which is forwarded
    /// unchanged.
    /// </summary>
    public async Task<ResponseMessage> GetCompaniesSummary(MuiDataGridQueryOption adapterRequest, string keyword = "")
    {
        var companies = await companyRepository.GetCompaniesSummary(adapterRequest, keyword);
        return new ResponseMessage(companies);
    }

    public async Task<ResponseMessage> CreateCompanyAsync(CreateCompanyViewModel model, CancellationToken cancellationToken)
    {
        // The duplicate check uses the TaxId and RefClientId pair. On a match nothing is written,
        // the attempt is logged to Exceptionless with the model attached, and a
        // CompanyNotAvailable error is returned.
        var isAlreadyExist = await companyRepository.IsCompanyExist(model.TaxId, model.RefClientId, cancellationToken);
        if (isAlreadyExist)
        {
            ExceptionlessClient.Default
                .CreateLog("Create Company By ClientPortal: Company Not Available", LogLevel.Error)
                .AddTags("Create", "Company", "ClientPortal")
                .AddObject(model)
                .AddTags("Fail")
                .Submit();
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.CompanyNotAvailable, Resources.CommonResource.CompanyAlreadyExist));
        }

        // The returned companyCode becomes the key for everything created below: storage folders,
        // SubDomain, profile code, product code, template token and storage provider.
        var (companyCode, companySymbol) = await companyRepository.GetLastCompanyCode("GO", cancellationToken);

        // Each default is fetched separately by its config key. The three path values are later
        // joined with companyCode, and hsmSlot and sizeZipXml are parsed as integers.
        var basePath = await masterTypeRepository.GetValueByDefaultConfigAsync(DefaultConfig.DefaultSubCompanyPath, cancellationToken);

        var inputPath = await masterTypeRepository.GetValueByDefaultConfigAsync(DefaultConfig.BaseInputPath, cancellationToken);

        var outputPath = await masterTypeRepository.GetValueByDefaultConfigAsync(DefaultConfig.BaseOuputPath, cancellationToken);

        var cronReturn = await masterTypeRepository.GetValueByDefaultConfigAsync(DefaultConfig.BaseCronReturn, cancellationToken);

        var rdReportNameFormat = await masterTypeRepository.GetValueByDefaultConfigAsync(DefaultConfig.BaseRdReportNameFormat, cancellationToken);

        var hsmSlot = await masterTypeRepository.GetValueByDefaultConfigAsync(DefaultConfig.BaseHsmslot, cancellationToken);

        var sizeZipXml = await masterTypeRepository.GetValueByDefaultConfigAsync(DefaultConfig.BaseSizeZipXml, cancellationToken);

        var certificateCustomerCode = await masterTypeRepository.GetValueByDefaultConfigAsync(DefaultConfig.BaseCertificateCustomerCode, cancellationToken);

        // Paths come from Path.Combine, so an inputPath of /data/in and code ABC gives
        // /data/in/ABC/Inbox on a Unix host. Hsmslot and SizeZipXml fall back to 1 and 2 when the
        // config value is missing or not an integer, so "x" gives 1. GuId reuses the address's
        // TenantId when one is supplied, and otherwise takes a new time-ordered version 7 GUID.
        var company = new Company
        {
            CompanyCode = companyCode,
            CompanyName = model.CompanyName,
            CompanySymbol = companyCode,
            JobType = true,
            BasePath = Path.Combine(basePath, companyCode),
            InputPath = Path.Combine(inputPath, companyCode, "Inbox"),
            OutputPath = Path.Combine(outputPath, companyCode, "Outbox"),
            WorkflowPath = null,
            CronGenerateBatch = "5 4 * * *",
            PdfNameFormat = "{{Name}}",
            CronReturn = cronReturn,
            IsAutoSendMail = true,
            IsAutoSendSms = true,
            IsDocOne = true,
            IsAutoSendRd = true,
            EmailAlert = model.EmailAlert,
            IsExternalSftp = false,
            RdReportNameFormat = rdReportNameFormat,
            Hsmslot = int.TryParse(hsmSlot, out int slotVal) ? slotVal : 1,
            SizeZipXml = int.TryParse(sizeZipXml, out int sizeXml) ? sizeXml : 2,
            SizeZipPdf = 0,
            IsActive = true,
            DateCreated = ZonedDateTimeHelper.Now,
            CreatedBy = "ClientPortal",
            TaxId = model.TaxId,
            DayOfRecordDisplay = 1095, // 3 years
            DayOfKeepFile = 45,
            CanEditEmail = false,
            CanEditSmsTelNo = false,
            CustomerCode = string.IsNullOrEmpty(model.CustomerCode) ? null : model.CustomerCode,
            CertificateCustomerCode = certificateCustomerCode,
            SubDomain = companyCode,
            HashKey = GenerateHashKey(),
            EnabledFeatures = EnabledFeatures.CreateCompany | EnabledFeatures.EnabledClientPortal,

            GuId = model.Address?.TenantId ?? Guid.CreateVersion7(),
            RefClientId = model.RefClientId,
            CreatedByEnv = model.Environment,
        };

        // The company is stored first because the profile step reads it back by code.
        // resultCompany is what the method maps and returns at the end.
        var resultCompany = await companyRepository.AddCompanyAsync(company, cancellationToken);

        if (model.Address != null)
        {
            // Takes a leading house-number pattern from Address1: digits, then optionally /digits,
            // then optionally -digits. For "99/12-3 Main Road", BuildingNumber becomes "99/12-3".
            // When Address1 does not start with a digit, BuildingNumber keeps whatever the caller
            // sent.
            var match = Regex.Match(model.Address.Address1, @"^\d+(?:\/\d+)?(?:-\d+)?");
            if (match.Success)
            {
                model.Address.BuildingNumber = match.Value;
            }
            // The profile is built only if the just-stored company is found by code, so its
            // TenantId comes from the stored GuId.
            if (await companyRepository.GetCompanyByCodeAsync(companyCode) is { } newCompany)
            {
                // The profile code is companyCode plus 0001 with no separator, e.g. ABC0001. Empty
                // optional strings become null before saving.
                var companyProfileViewModel = new CompanyProfileViewModel
                {
                    CompanyCode = companyCode + "0001",
                    CompanyName = model.CompanyName,
                    CompanyNameEn = string.IsNullOrEmpty(model.Address.CompanyNameEn) ? null : model.Address.CompanyNameEn,
                    TaxId = model.TaxId,
                    BranchCode = model.Address.BranchNo,
                    BuildingNumber = string.IsNullOrEmpty(model.Address.BuildingNumber) ? null : model.Address.BuildingNumber,
                    BuildingName = string.IsNullOrEmpty(model.Address.BuildingName) ? null : model.Address.BuildingName,
                    Address = model.Address.Address1,
                    AddressEn = string.IsNullOrEmpty(model.Address.Address1En) ? null : model.Address.Address1En,
                    ProvinceCode = model.Address.ProvinceCode,
                    DistrictCode = model.Address.DistrictCode,
                    SubDistrictCode = model.Address.SubDistrictCode,
                    PostCode = model.Address.PostCode,
                    PhoneNumber = string.IsNullOrEmpty(model.Address.PhoneNumber) ? null : model.Address.PhoneNumber,
                    FaxNumber = string.IsNullOrEmpty(model.Address.FaxNumber) ? null : model.Address.FaxNumber,
                    ImageAvatar = null,
                    ImageFile = null,
                    ThemeColor = "rgba(235, 28, 38, 1)",
                    TenantId = newCompany.GuId,
                    LogoFileName = null,
                    IsUseCustomTemplate = false,
                    Alley = string.IsNullOrEmpty(model.Address.Alley) ? null : model.Address.Alley,
                    Village = string.IsNullOrEmpty(model.Address.Village) ? null : model.Address.Village,
                    VillageNumber = string.IsNullOrEmpty(model.Address.VillageNumber) ? null : model.Address.VillageNumber,
                    Street = string.IsNullOrEmpty(model.Address.Street) ? null : model.Address.Street,
                    SendRdType = AutoSendRdType.OnlyProgram,
                    IsSendPdfPassword = false,
                };

                // The address email is passed alongside the view model rather than inside it.
                await companyProfileRepository.AddProfile(companyProfileViewModel, model.Address.Email);
            }
        }

        // Every new company gets one default product with template 0001. ProductCode adds a hyphen
        // (ABC-0001), while CompanyProfileCode does not (ABC0001). The product is created whether
        // or not a profile was stored above.
        var product = new ProductViewModel
        {
            ProductCode = companyCode + "-0001",
            TemplateNo = "0001",
            CompanyCode = companyCode,
            CompanyProfileCode = companyCode + "0001",
            IsPdf = true,
            IsXml = true,
            IsSigning = true,
            IsPdfa3 = true,
            Pdfa3width = 1,
            Pdfa3height = 1,
            IsZipXml = true,
            IsZipPdf = true,
            SignatureAppearanceId = 26,
            IsAutoSendMail = true,
            IsAutoSendSms = true,
            IsAutoSendRd = true,
            IsDocOne = true,
            IsActive = true,
        };
        // Set after the initializer because it copies ProductCode from the built object.
        product.ProductName = product.ProductCode;
        await productRepository.AddProduct(product, "valdaRia", 1);

        // The token ties to the product through ProductCode, TemplateNo and CompanyCode. Its value
        // is a new version 7 GUID in string form.
        var templateToken = new TemplateToken
        {
            ProductCode = product.ProductCode,
            TemplateNo = product.TemplateNo,
            CompanyCode = companyCode,
            Token = Guid.CreateVersion7().ToString(),
            IsActive = true,
            DateCreated = ZonedDateTimeHelper.Now,
            CreatedBy = "ClientPortal",
        };
        // Add only stages the entity; SaveChangesAsync on the next line writes it.
        templateTokenRepository.Add(templateToken);
        await templateTokenRepository.SaveChangesAsync();

        // Registers a CloudFlare R2 storage provider for the company, with the enum stored as its
        // int value.
        var companyStorageProvider = new CompanyStorageProvider
        {
            CompanyCode = companyCode,
            Type = (int)StorageProviderType.CloudFlareR2Storage,
            ConnectionString = "CloudFlare",
            IsActive = true
        };
        await storageProviderRepository.CreateAsync(companyStorageProvider, cancellationToken);

        // Matches the failure log at the top, but at Info level and with the Success tag.
        ExceptionlessClient.Default
                .CreateLog("Create Company By ClientPortal", LogLevel.Info)
                .AddTags("Create", "Company", "ClientPortal")
                .AddObject(model)
                .AddTags("Success")
                .Submit();
        // Maps the row returned by AddCompanyAsync, not the profile or product.
        return new ResponseMessage(mapper.Map<CompanyViewModel>(resultCompany));
    }

    /// <summary>
    /// Returns the mapped company plus HomeSteps, a list of setup steps reached. A null or empty
    /// code and an unknown code give different error responses.
    /// </summary>
    public async Task<ResponseMessage> GetCurrentCompany(string companyCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(companyCode))
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.CompanyRequired, Resources.CommonResource.CompanyRequired));
        }
        var company = await companyRepository.GetCompanyByCodeAsync(companyCode, cancellationToken);
        if (company is null)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.CompanyNotFound, "Company Not Found"));
        }
        var responseModel = mapper.Map<CurrentViewModel>(company);

        // Each step check is independent and runs in order 1 to 4, so numbers are added in
        // ascending order but can skip. A company with a certificate and documents but no profile
        // adds only 2 and 3.
        if (await companyProfileRepository.IsExistsByTenantId(company.GuId))
        {
            responseModel.HomeSteps.Add(1);
        }

        if (await companyRepository.IsCertificateExist(companyCode, cancellationToken))
        {
            responseModel.HomeSteps.Add(2);
        }

        if (await jobTaskDetailRepository.IsHaveDocumentByCompanyCode(companyCode))
        {
            responseModel.HomeSteps.Add(3);
        }

        if (await jobTaskDetailRepository.IsHaveDocumentToRdByCompanyCode(companyCode))
        {
            responseModel.HomeSteps.Add(4);
        }

        return new ResponseMessage(responseModel);
    }

    /// <summary>
    /// The repository applies the filtering by companyCode and request; this method only builds the
    /// workbook from the rows.
    /// </summary>
    public async Task<Stream> GetCompaniesXlsx(string companyCode, ReportQueryXlsx request)
    {
        var datas = await companyRepository.GetCompaniesXlsx(companyCode, request);
        return CreateCompaniesXlsx(datas);
    }

    /// <summary>
    /// Writes a header in row 1 and one row per company from row 2 on, so three companies fill rows
    /// 2 to 4. An empty list gives a sheet with only the header.
    /// </summary>
    static Stream CreateCompaniesXlsx(List<CompanySummary> datas)
    {
        using (var package = new ExcelPackage())
        {
            var worksheet = package.Workbook.Worksheets.Add("Datas");
            worksheet.TabColor = System.Drawing.Color.Black;
            worksheet.DefaultRowHeight = 12;
            worksheet.Row(1).Height = 20;
            worksheet.Row(1).Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Row(1).Style.Font.Bold = true;

            worksheet.Cells[1, 1].Value = "CompanySymbol";
            worksheet.Cells[1, 2].Value = "CompanyCode";
            worksheet.Cells[1, 3].Value = "CompanyName";
            worksheet.Cells[1, 4].Value = "ProductCount";
            worksheet.Cells[1, 5].Value = "JobType";
            worksheet.Cells[1, 6].Value = "IsActive";
            // index is the next free row; data starts directly under the header.
            var index = 2;
            foreach (var data in datas)
            {
                worksheet.Cells[index, 1].Value = data.CompanySymbol;
                worksheet.Cells[index, 2].Value = data.CompanyCode;
                worksheet.Cells[index, 3].Value = data.CompanyName;
                worksheet.Cells[index, 4].Value = data.ProductCount;
                worksheet.Cells[index, 5].Value = data.JobType;
                // IsActive is written as its ToString text rather than as a typed cell value.
                worksheet.Cells[index, 6].Value = data.IsActive.ToString();
                index++;
            }
            // The bytes are taken out before the using block disposes the package. The new
            // MemoryStream starts at position 0, ready for the caller to read.
            return new MemoryStream(package.GetAsByteArray());
        }
    }

    /// <summary>
    /// Generates a fresh hash key on each call and lets the repository store it; the result is the
    /// repository's bool.
    /// </summary>
    public async Task<bool> UpdateCompanyForLineMessage(string companyCode)
    {
        var hashKey = GenerateHashKey();
        return await companyRepository.UpdateCompanyForLineMessage(companyCode, hashKey);
    }

    /// <summary>
    /// Pure pass-through to the repository.
    /// </summary>
    public async Task<bool> UpdateOnboardingCompletion(string companyCode)
    {
        return await companyRepository.UpdateOnboardingCompletion(companyCode);
    }

    /// <summary>
    /// Draws 8 bytes from the cryptographic random generator and hex-encodes them, giving 16
    /// lowercase hex characters such as 3fa9c01b7e22d455. Used both at company creation and by
    /// UpdateCompanyForLineMessage.
    /// </summary>
    private string GenerateHashKey()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    }
}
