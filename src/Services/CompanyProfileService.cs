/*
 * Manages the company profiles (branches) that belong to the signed-in user's tenant company. It
 * reads them into view models enriched with product data, logo URLs and certificate summaries,
 * creates and updates them together with their product, template token and logo, and maintains the
 * comma-separated LINE LIFF lists stored on them. Logos are written to Cloudflare R2 through
 * storageProviderFactory and mirrored into a local folder built from
 * AppSettings.CompanyProfileImagePath; GetImageAvatarPath serves the local copy and refills it
 * from storage when it is missing. AddProfile runs SetCompanyCode, CreateCompanyProfile,
 * CreateProduct, CreateTemplateToken and UploadLogo in that order, because the later steps use
 * codes and counts produced by the earlier ones. Patching CertType to Advanced creates a task
 * through _venioService and sends an MS Teams notification. Failures in the side paths are
 * reported to Exceptionless rather than thrown.
 */
using AutoMapper;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Delivery.Domain.Interfaces.Venio;
using valdaRia.Delivery.Domain.Models.DocSign;
using valdaRia.Domain.Core.Dtos;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;
using Gofive.RabbitMail.Client.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services
{
    /// <summary>
    /// Most lookups are keyed by systemUser.CompanyCode, so each call works within the signed-in
    /// user's company. The service reads the current HttpContext and an IOptionsSnapshot, which
    /// ties an instance to a request.
    /// </summary>
    public class CompanyProfileService : ICompanyProfileService
    {
        private readonly ISystemUser systemUser;
        private readonly ICompanyRepository companyRepository;
        private readonly ICompanyProfileRepository companyProfileRepository;
        private readonly IHttpContextAccessor httpContextAccessor;
        /// <summary>
        /// Captured once from the snapshot in the constructor. It supplies CompanyProfileImagePath
        /// for all local logo paths, while the AppSettings property below re-reads the same
        /// snapshot for the SMS defaults.
        /// </summary>
        private readonly AppSettings appSettings;
        /// <summary>
        /// Process working directory at construction time. It is passed as format argument {0} of
        /// CompanyProfileImagePath, with the file name or wildcard as {1}, so the local logo folder
        /// is relative to where the app was started.
        /// </summary>
        private readonly string physicalAppPath;

        private readonly IStorageProviderFactory storageProviderFactory;
        private readonly IMsTeamNotificationService msTeamNotificationService;
        private readonly ITemplateTokenRepository templateTokenRepository;
        private readonly IProductRepository productRepository;
        private readonly IMapper mapper;
        private AppSettings AppSettings => appSettingsOptions.Value;
        private readonly IOptionsSnapshot<AppSettings> appSettingsOptions;
        private readonly System.Net.Http.IHttpClientFactory clientFactory;
        private readonly IETaxGoToneService valdaRiaToneService;
        private readonly IClientPortalService clientPortalService;
        private readonly IVenioService _venioService;
        /// <summary>
        /// Company code whose company replaces the profile's own code and name in the certificate
        /// summary, once a profile's Advanced certificate is approved (see GetProfileById).
        /// </summary>
        private readonly string _valdariaCompanyCode = "SC03369";
        /// <summary>
        /// Issuer text shown in the certificate summary only for that approved Advanced case;
        /// otherwise IssueBy stays empty.
        /// </summary>
        private readonly string _valdariaIssueBy = "TKS CA";

        public CompanyProfileService(
            ISystemUser systemUser,
            IOptionsSnapshot<AppSettings> appSettingsOptions,
            System.Net.Http.IHttpClientFactory clientFactory,
            ICompanyRepository companyRepository,
            ICompanyProfileRepository companyProfileRepository,
            IHttpContextAccessor httpContextAccessor,
            IStorageProviderFactory storageProviderFactory,
            IMsTeamNotificationService msTeamNotificationService,
            ITemplateTokenRepository templateTokenRepository,
            IProductRepository productRepository,
            IMapper mapper,
            IETaxGoToneService valdaRiaToneService,
            IClientPortalService clientPortalService,
            IVenioService venioService
            )
        {
            this.systemUser = systemUser;
            this.appSettings = appSettingsOptions.Value;
            this.companyRepository = companyRepository;
            this.companyProfileRepository = companyProfileRepository;
            this.httpContextAccessor = httpContextAccessor;
            this.physicalAppPath = Directory.GetCurrentDirectory();
            this.storageProviderFactory = storageProviderFactory;
            this.msTeamNotificationService = msTeamNotificationService;
            this.templateTokenRepository = templateTokenRepository;
            this.productRepository = productRepository;
            this.mapper = mapper;
            this.appSettingsOptions = appSettingsOptions;
            this.clientFactory = clientFactory;
            this.valdaRiaToneService = valdaRiaToneService;
            this.clientPortalService = clientPortalService;
            _venioService = venioService;
            
        }

        /// <summary>
        /// Expects the user's company code to resolve to a company. Its GuId selects the profiles;
        /// each one is then mapped with product data and has its avatar URL resolved, which can
        /// reach cloud storage once per profile.
        /// </summary>
        public async Task<List<CompanyProfileViewModel>> GetAllCompanyProfile()
        {
            var company = await GetUserCompany(systemUser.CompanyCode);
            var companyProfiles = await GetCompanyProfiles(company.GuId);
            var companyViewModels = await MapToViewModels(companyProfiles);

            await SetImageAvatars(companyViewModels);

            return companyViewModels;
        }

        /// <summary>
        /// Accepts either a bare 13-character tax id or a tax id followed by a branch number. For
        /// example "123456789012300001" splits into tax id "1234567890123" and branch "00001".
        /// Input of 13 or fewer characters is used unchanged with the head-office branch "00000".
        /// Only five characters after the tax id are taken, so any further characters are ignored.
        /// </summary>
        public async Task<CompanyProfileViewModel> GetCompanyProfileByTaxIdAsync(string taxId)
        {
            var branchCode = "00000";
            if (taxId.Length > 13)
            {
                branchCode = taxId.Substring(13, Math.Min(taxId.Length - 13, 5));
                taxId = taxId.Substring(0, 13);
            }

            var companyProfile = await companyProfileRepository.GetByBranchNo(taxId, branchCode);
            if (companyProfile == null)
                return null;

            return mapper.Map<CompanyProfileViewModel>(companyProfile);
        }

        private async Task<Company> GetUserCompany(string companyCode)
        {
            return await companyRepository.GetByCompanyCode(companyCode);
        }

        private async Task<List<CompanyProfile>> GetCompanyProfiles(Guid mainCompanyGuid)
        {
            return await companyProfileRepository.GetByMainCompanyGuid(mainCompanyGuid);
        }

        /// <summary>
        /// Performs one product lookup per profile, awaited in sequence. The lookup is keyed by the
        /// user's company code and the profile's own code. Profiles without a product keep whatever
        /// ProductCode and ProductName the mapper produced.
        /// </summary>
        private async Task<List<CompanyProfileViewModel>> MapToViewModels(List<CompanyProfile> companyProfiles)
        {
            var viewModels = new List<CompanyProfileViewModel>();
            foreach (var companyProfile in companyProfiles)
            {
                var profile = mapper.Map<CompanyProfileViewModel>(companyProfile);

                // add product details
                var product = await productRepository.GetProductByCompanyProfileCode(this.systemUser.CompanyCode, companyProfile.CompanyCode);
                if (product != null)
                {
                    profile.ProductCode = product.ProductCode;
                    profile.ProductName = product.ProductName;
                }
                viewModels.Add(profile);
            }
            return viewModels;
        }
        /// <summary>
        /// Mutates the given view models in place, resolving avatars one at a time.
        /// </summary>
        private async Task SetImageAvatars(List<CompanyProfileViewModel> companyViewModels)
        {
            foreach (var companyViewModel in companyViewModels)
            {
                var imageAvatar = await GetImageAvatarPath(companyViewModel);
                companyViewModel.ImageAvatar = imageAvatar;
            }
        }
        /// <summary>
        /// Returns an absolute URL under /CompanyProfile/ for the profile's logo, or null. The
        /// local mirror is checked first; otherwise the logo is fetched from R2, written to disk,
        /// and the URL is built from the file just written. Local files are named
        /// "{CompanyProfileId}-{CompanyCode}" with any extension, for example 12-ABC0002.png.
        /// </summary>
        private async Task<string?> GetImageAvatarPath(CompanyProfileViewModel profile)
        {
            var fileNameWithoutExtension = $"{profile.CompanyProfileId}-{profile.CompanyCode}";

            var request = httpContextAccessor.HttpContext.Request;
            // The scheme is always https; host and PathBase come from the current request, so this
            // needs an active HttpContext.
            var applicationUrl = $"https://{request.Host}{request.PathBase}";


            // The wildcard only yields a path whose directory is taken. The actual match is done
            // by the GetFiles search pattern, so any extension is accepted.
            var filepath = string.Format(appSettings.CompanyProfileImagePath, physicalAppPath, $"{fileNameWithoutExtension}.*");
            filepath = filepath.Replace('\\', Path.DirectorySeparatorChar);
            try
            {
                // The first match is returned. If the folder does not exist yet, GetFiles throws;
                // that is reported and the code falls through to the cloud copy.
                var files = Directory.GetFiles(Path.GetDirectoryName(filepath), $"{fileNameWithoutExtension}.*");
                if (files.Any())
                {
                    return applicationUrl + $"/CompanyProfile/" + Path.GetFileName(files[0]);
                }
            }
            catch (Exception e)
            {
                e.ToExceptionless().Submit();
            }

            // The fallback is only possible when the stored profile has a LogoFileName and the
            // user's company is found; otherwise there is no avatar.
            var company = await companyRepository.GetByCompanyCode(this.systemUser.CompanyCode);
            var companyProfile = await companyProfileRepository.GetByCompanyProfileId(profile.CompanyProfileId.GetValueOrDefault());
            if (string.IsNullOrEmpty(companyProfile.LogoFileName) || company == null)
                return null;

            var storage = await storageProviderFactory.CreateCloudFlareStorageProviderAsync(company, profile.TaxId);
            // The key follows the ConsumerLogo prefix, then taxId/logo/fileName, which is the same
            // layout GetLogoRelativePath produces when a logo is uploaded.
            var relativePath = $"{StorageR2PreFix.ConsumerLogo}/{profile.TaxId}/logo/{companyProfile.LogoFileName}";
            var fileInfo = new StorageFileInfo(relativePath);
            try
            {
                // ReadFileAsync fills fileInfo. A zero length is treated as no logo, and the
                // method ends with null.
                await storage.ReadFileAsync(fileInfo, default);
                if (fileInfo.Length > 0)
                {
                    var extension = Path.GetExtension(fileInfo.Path);

                    fileNameWithoutExtension = $"{profile.CompanyProfileId}-{profile.CompanyCode}";
                    // Caches the downloaded bytes locally under the same base name with the stored
                    // extension, then rescans the folder so the returned URL carries the real file
                    // name.
                    await SaveCompanyImageToDisk(fileInfo.Content.ToArray(), fileNameWithoutExtension, extension);

                    var files = Directory.GetFiles(Path.GetDirectoryName(filepath), $"{fileNameWithoutExtension}.*");
                    if (files.Any())
                    {
                        return applicationUrl + $"/CompanyProfile/" + Path.GetFileName(files[0]);
                    }
                }
            }
            catch (Exception e)
            {
                e.ToExceptionless().Submit();
            }
            return null;
        }

        /// <summary>
        /// Builds the settings for a new tenant company with the next free "GO" code. Codes
        /// starting with GO have the letters removed and are parsed as integers, and unparseable
        /// ones are ignored. For example, GO00007, GO00012 and GOX give 7 and 12, so the max + 1 =
        /// 13 becomes "GO00013". With no numeric codes the result is "GO00001". PadLeft never
        /// truncates, so numbers above 99999 give longer codes.
        /// </summary>
        private async Task<CreateUpdateCompanyViewModel> CreateCompany(CompanyProfileViewModel profileData)
        {
            var codeSuffixes = await companyRepository.GetAll().Where(w => w.CompanyCode.StartsWith("GO"))
                .Select(s => s.CompanyCode.Replace("GO", "")).ToListAsync();



            var codeNumbers = codeSuffixes.Select(str => int.TryParse(str, out int val) ? val : (int?)null)
                  .Where(w => w != null)
                  .ToArray();

            string newCode;
            if (!codeNumbers.Any())
            {
                // This range is empty.
                newCode = "00001";
            }
            else
            {
                var maxResult = (codeNumbers.Max() + 1);
                newCode = maxResult.ToString().PadLeft(5, '0');
            }

            // Only the name, tax id and the two SMS/PDF-password flags come from the input. The
            // rest are fixed defaults, with nulls on the nullable flags treated as false.
            return new CreateUpdateCompanyViewModel
            {
                CompanyCode = "GO" + newCode,
                CompanyName = profileData.CompanyName,
                JobType = false,
                CronReturn = "",
                IsAutoSendMail = false,
                IsAutoSendSms = false,
                IsAutoSendRd = false,
                IsDocOne = false,
                IsExternalSftp = false,
                SizeZipPdf = 0,
                SizeZipXml = 0,
                TaxId = profileData.TaxId,
                DayOfRecordDisplay = 90,
                DayOfKeepFile = 45,
                CanEditEmail = false,
                CanEditSmsTelNo = false,
                IsSendSms = profileData.IsSendSms.GetValueOrDefault(),
                IsSendPdfPassword = profileData.IsSendPdfPassword.GetValueOrDefault()
            };
        }
        /// <summary>
        /// Sets TenantId to the user's company GuId before any step runs. Any exception from the
        /// steps is reported with the input attached and returns 0. Steps that completed before the
        /// failure are not undone here.
        /// </summary>
        public async Task<int> AddProfile(CompanyProfileViewModel profileData)
        {
            var company = await companyRepository.GetByCompanyCode(this.systemUser.CompanyCode);
            profileData.TenantId = company.GuId;

            try
            {
                // Auto-generate companyCode if not provided
                await SetCompanyCode(profileData);
                // CreateCompanyProfile assigns the final profile code from the current profile
                // count, so the product and token below are keyed by that code.
                var companyProfile = await CreateCompanyProfile(profileData, company);

                // The returned four-digit number is both the product's sequence and the template
                // number stored on the token.
                var templateNo = await CreateProduct(companyProfile, company, profileData.ProductName);
                await CreateTemplateToken(companyProfile, company, templateNo);

                // for upload profile image we save the image from client to storage provider
                //1) including the cloud storage provider eg CloudFlare r2 storage or S3
                await UploadLogo(profileData, company);

                return companyProfile?.CompanyProfileId ?? 0;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddObject(profileData, nameof(profileData)).Submit();
            }
            return 0;
        }
        /// <summary>
        /// Reuses the code of the first existing profile with the same tax id. Otherwise, unless
        /// the request came through the add-profile flow, it creates and stores a new GO company
        /// and takes its code. In the add-profile case the code is left as supplied.
        /// </summary>
        private async Task SetCompanyCode(CompanyProfileViewModel profileData)
        {
            var existingProfiles = await companyProfileRepository.GetByTaxId(profileData.TaxId);
            if (existingProfiles.Any())
            {
                profileData.CompanyCode = existingProfiles[0].CompanyCode;
            }
            else if (!profileData.IsFromAddProfile)
            {
                var companyData = await CreateCompany(profileData);
                await companyRepository.AddCompany(companyData, systemUser.Username);
                profileData.CompanyCode = companyData.CompanyCode;
            }
        }

        private async Task<CompanyProfile> CreateCompanyProfile(CompanyProfileViewModel profileData, Company company)
        {
            var count = await companyProfileRepository.GetCompanyProfileCountByMainCompanyGuid(company.GuId);
            // Code is the user's company code plus the next count as four digits. For example, 3
            // existing profiles under company "ABC" give "ABC0004". IsUseCustomTemplate is forced
            // off for new profiles.
            profileData.CompanyCode = $"{systemUser.CompanyCode}{(count + 1):0000}";
            profileData.IsUseCustomTemplate = false;
            return await companyProfileRepository.AddProfile(profileData, systemUser.Username);
        }

        private async Task CreateTemplateToken(CompanyProfile companyProfile, Company company, string templateNo)
        {
            // ProductCode is the profile code, matching the ProductCode set in CreateProduct. The
            // token is a fresh version-7 GUID string.
            var templateToken = new TemplateToken
            {
                ProductCode = companyProfile.CompanyCode,
                TemplateNo = templateNo,
                CompanyCode = company.CompanyCode,
                Token = Guid.CreateVersion7().ToString()
            };
            await templateTokenRepository.AddTemplateToken(templateToken, systemUser.Username);
        }

        /// <summary>
        /// Creates the product for a new profile with all output and auto-send options enabled. The
        /// product name falls back to the profile code when none is given.
        /// </summary>
        private async Task<string> CreateProduct(CompanyProfile companyProfile, Company company, string? productName = null)
        {
            var profileCount = await companyProfileRepository.GetCompanyProfileCountByMainCompanyGuid(company.GuId);
            var product = new ProductViewModel
            {
                ProductCode = companyProfile.CompanyCode ?? "",
                CompanyCode = company.CompanyCode,
                CompanyProfileCode = companyProfile.CompanyCode,
                ProductName = string.IsNullOrEmpty(productName) ? companyProfile.CompanyCode : productName,
                IsPdf = true,
                IsXml = true,
                IsSigning = true,
                IsPdfa3 = true,
                Pdfa3width = 1,
                Pdfa3height = 1,
                IsZipXml = true,
                IsZipPdf = true,
                SignatureAppearanceId = 1132,
                IsAutoSendMail = true,
                IsAutoSendSms = true,
                IsAutoSendRd = true,
                IsDocOne = true,
                IsActive = true
            };

            // Only an explicit true attaches the configured default SMS template and sender. Null
            // or false leaves the product without SMS settings.
            if (companyProfile.IsSendSms == true)
            {
                product.SmstemplateId = AppSettings.DefaultSmsDeliveryTemplate.TemplateId;
                product.SmsSenderId = AppSettings.DefaultSmsDeliveryTemplate.SenderId;
            }


            await productRepository.AddProduct(product, systemUser.Username, profileCount + 1);
            // Formats the same count + 1 that was passed to AddProduct. For example, a count of 4
            // returns "0005".
            return $"{(profileCount + 1):0000}";
        }
        /// <summary>
        /// Buffers the whole upload in memory, then writes it under the company code, the
        /// ConsumerLogo prefix and the sanitised taxId/logo/fileName path.
        /// </summary>
        private async Task UploadLogo(CompanyProfileViewModel profileData, Company company)
        {
            if (profileData.ImageFile != null)
            {
                var storage = await storageProviderFactory.CreateCloudFlareStorageProviderAsync(company, profileData.TaxId);
                using (var memoryStream = new MemoryStream())
                {
                    // save the file to the cloud block storage eg cloudflare R2, or S3
                    await profileData.ImageFile.CopyToAsync(memoryStream);
                    byte[] fileContent = memoryStream.ToArray();
                    await storage.WriteAsync(company.CompanyCode, StorageR2PreFix.ConsumerLogo, GetLogoRelativePath(profileData.TaxId, profileData.ImageFile.FileName), fileContent);
                }
            }

        }

        /// <summary>
        /// Resolves a LINE LIFF id to the tenant's first profile, by lowest CompanyCode, including
        /// its avatar URL. Every failure path returns null instead of throwing.
        /// </summary>
        public async Task<CompanyProfileViewModel> GetCompanyProfileByLineLiff(string lineLiff)
        {
            try
            {
                // Get integration setting from the core integration api. this is use for passwordless login
                var httpClient = clientFactory.CreateClient("GofiveCoreClient");
                // Request to core to get client id to map with LINE LIFF ID
                httpClient.DefaultRequestHeaders.Add("X-API-KEY-INTEGRATION-CONTROLLER", appSettingsOptions.Value.GofiveCoreIntegrationApiKey);
                var coreResponse = await httpClient.GetAsync($"v1/Integration/line/tenant/{lineLiff}");
                // 204 means the core knows no tenant for this LIFF id. Any status other than 200
                // is logged with the body and also yields null.
                if (coreResponse.StatusCode == HttpStatusCode.NoContent)
                    return null;

                var jsonResponse = await coreResponse.Content.ReadAsStringAsync();
                if (coreResponse.StatusCode != HttpStatusCode.OK)
                {
                    ExceptionlessClient.Default.CreateLog("GetCompanyProfileByLineLiff", "Unexpected response from core", Exceptionless.Logging.LogLevel.Error)
                    .AddTags("LINE", "Company")
                    .AddObject(coreResponse.StatusCode, "statusCode")
                    .AddObject(jsonResponse, "response")
                    .Submit();

                    return null;
                }
                // Picks the first setting with the fixed platform and module ids. If none matches,
                // the next line dereferences null and the catch returns null.
                var lineIntegrationSetting = JObject.Parse(jsonResponse).ToObject<ServiceResponseViewModel<List<LineIntegrationSetting>>>()
                    .Data.Where(it => it.PlatformId == "400033" && it.ModuleId == "18001").FirstOrDefault();

                // Get RefClientId
                var mainCompany = await companyRepository.GetByRefClientId(lineIntegrationSetting.RefClientId);
                if (mainCompany == null)
                    return null;
                var companyProfiles = await companyProfileRepository.GetByMainCompanyGuid(mainCompany.GuId);
                // Ordering by CompanyCode makes the choice stable when the tenant has several
                // profiles.
                var profile = mapper.Map<CompanyProfileViewModel>(companyProfiles.OrderBy(it => it.CompanyCode).FirstOrDefault());
                profile.ImageAvatar = await GetImageAvatarPath(profile);

                return profile;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("LINE", "Company")
                    .AddObject(lineLiff, "lineLiff")
                    .Submit();

                return null;
            }
        }

        /// <summary>
        /// Appends to the comma-separated list on the first profile with this code. For example, an
        /// existing "a" plus "b" gives "a,b", and a null list gives "b". Duplicates are not
        /// checked.
        /// </summary>
        public async Task<CompanyProfile?> AddLineLiff(string companyCode, string lineLiff)
        {
            var companyProfiles = await companyProfileRepository.GetByCompanyCode(companyCode);
            var newLineLiff = companyProfiles[0].LineLiff == null ? lineLiff : $"{companyProfiles[0].LineLiff},{lineLiff}";

            return await companyProfileRepository.UpdateLineLiff(companyCode, newLineLiff);
        }

        /// <summary>
        /// Swaps one LIFF id for another inside the comma-separated list. For example, "a,b" with
        /// old "b" and new "c" gives "a,c". The presence check is a substring test, and
        /// ReplaceString replaces every occurrence.
        /// </summary>
        public async Task<CompanyProfile?> UpdateLineLiff(string companyCode, string oldLineLiff, string newLineLiff)
        {
            var companyProfiles = await companyProfileRepository.GetByCompanyCode(companyCode);
            if (companyProfiles == null || companyProfiles.Count == 0)
                throw new ArgumentNullException(nameof(companyCode), "Company not found.");

            // Sample LIFF => <liff-id-1>,<liff-id-2>
            var liff = companyProfiles[0].LineLiff;
            if (string.IsNullOrEmpty(liff) || !liff.Contains(oldLineLiff))
                throw new ArgumentNullException($"Old LineLiff '{oldLineLiff}' not found.");

            companyProfiles[0].LineLiff = ReplaceString(liff, oldLineLiff, newLineLiff);
            return await companyProfileRepository.UpdateLineLiff(companyCode, companyProfiles[0].LineLiff);
        }

        /// <summary>
        /// Removes one id and tidies the separators. For example, "a,b,c" minus "b" becomes "a,,c",
        /// and then "a,c". Removing the only id leaves an empty string, which is stored as null.
        /// Returns true when the repository returns an updated profile.
        /// </summary>
        public async Task<bool> DeleteLineLiff(string companyCode, string lineLiffToRemove)
        {
            var companyProfiles = await companyProfileRepository.GetByCompanyCode(companyCode);
            if (companyProfiles == null || companyProfiles.Count == 0)
                throw new ArgumentNullException(nameof(companyCode), "Company not found");

            // Sample LIFF => <liff-id-1>,<liff-id-2>
            var liff = companyProfiles[0].LineLiff;
            if (string.IsNullOrEmpty(liff) || !liff.Contains(lineLiffToRemove))
                throw new ArgumentNullException($"LineLiff '{lineLiffToRemove}' not found.");

            companyProfiles[0].LineLiff = ReplaceString(liff, lineLiffToRemove, "");
            if (string.IsNullOrEmpty(companyProfiles[0].LineLiff))
                companyProfiles[0].LineLiff = null;

            return await companyProfileRepository.UpdateLineLiff(companyCode, companyProfiles[0].LineLiff) is not null;
        }

        /// <summary>
        /// Sets the LIFF on the user's profile with the lowest CompanyCode. An empty list is set
        /// directly. A non-empty list is passed whole as the old value, so "a,b" is replaced
        /// entirely by the new id. The result is an anonymous object, and any exception becomes a
        /// status=false message rather than propagating.
        /// </summary>
        public async Task<object> UpdateFirstCompanyLiff(string lineLiff)
        {
            try
            {
                var profiles = await GetAllCompanyProfile();
                if (profiles == null || !profiles.Any())
                    return new { status = false, message = "No companies found." };

                var firstCompany = profiles.OrderBy(c => c.CompanyCode).FirstOrDefault();

                if (firstCompany == null)
                    return new { status = false, message = "First company not found." };

                CompanyProfile updatedCompany;
                if (string.IsNullOrEmpty(firstCompany.LineLiff))
                {
                    // Add the first LIFF key
                    updatedCompany = await companyProfileRepository.UpdateLineLiff(firstCompany.CompanyCode, lineLiff)!;
                }
                else
                {
                    // Update existing LIFF key   
                    updatedCompany = await UpdateLineLiff(firstCompany.CompanyCode, firstCompany.LineLiff, lineLiff)!;
                }

                if (updatedCompany != null)
                {
                    // oldLineLiff comes from the view model read before the update, so it still
                    // holds the previous list.
                    return new
                    {
                        companyCode = updatedCompany.CompanyCode,
                        oldLineLiff = firstCompany.LineLiff,
                        newLineLiff = updatedCompany.LineLiff            
                    };
                }

                return new { status = false, message = "Failed to update LineLiff." };
            }
            catch (Exception ex)
            {
                return new { status = false, message = "Error updating LineLiff: " + ex.Message };
            }
        }

        /// <summary>
        /// Takes the first profile returned for the GUID and delegates to GetProfileById for the
        /// full view model, including avatar and certificate. Exceptions are reported and give
        /// null.
        /// </summary>
        public async Task<CompanyProfileViewModel?> GetCompanyProfileByGuId(Guid guId)
        {
            try
            {
                var companyProfiles = await companyProfileRepository.GetByGuidAsync(guId);
                var companyProfile = companyProfiles?
                    .FirstOrDefault();
                if (companyProfile is null)
                    return null;

                return await GetProfileById(companyProfile.CompanyProfileId);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("GetCompanyProfileByGuId", "CompanyProfileService").Submit();
                return null;
            }
        }
        /// <summary>
        /// Saves the profile fields first, then handles the logo, the product and the reply-to
        /// address. The storage provider is created even when no image is sent.
        /// </summary>
        public async Task<int> UpdateProfile(CompanyProfileViewModel profileData)
        {
            var companyProfile = await companyProfileRepository.UpdateProfile(profileData, systemUser.Username);
            var company = await companyRepository.GetByCompanyCode(this.systemUser.CompanyCode);

            // For upload image using Cloudflare R2 and serve from the storage via API.
            var storage = await storageProviderFactory.CreateCloudFlareStorageProviderAsync(company, profileData.TaxId);

            if (profileData.ImageFile != null)
            {
                // read memory stream from IFormFile and upload the file to cloud block storage eg cloudflare R2, or S3
                byte[] fileContent;
                using (var memoryStream = new MemoryStream())
                {
                    await profileData.ImageFile.CopyToAsync(memoryStream);
                    fileContent = memoryStream.ToArray();
                }

                // The upload goes to R2 first, then the same bytes are mirrored to disk. That
                // clears older extensions, so GetImageAvatarPath finds this file next.
                await storage.WriteAsync(company.CompanyCode, StorageR2PreFix.ConsumerLogo, GetLogoRelativePath(profileData.TaxId, profileData.ImageFile.FileName), fileContent);

                // for serving logo in valdaria HTML contract return back to the client as direct URL you can disable the serve back by direct from disk
                await SaveCompanyImageToDisk(profileData.ImageFile, $"{companyProfile.CompanyProfileId}-{companyProfile.CompanyCode}");
            }

            // The product is only touched when SMS is explicitly on or a product name is given.
            // Turning SMS off does not clear existing template settings.
            if (profileData.IsSendSms == true || !string.IsNullOrEmpty(profileData.ProductName))
            {
                var product = await productRepository.GetProductByCompanyProfileCode(this.systemUser.CompanyCode, companyProfile.CompanyCode);
                if (product != null)
                {
                    if (!string.IsNullOrEmpty(profileData.ProductName))
                    {
                        product.ProductName = profileData.ProductName;
                    }

                    if (profileData.IsSendSms == true)
                    {
                        // ??= keeps any template or sender already chosen for the product and
                        // fills only missing values from the defaults.
                        product.SmstemplateId ??= AppSettings.DefaultSmsDeliveryTemplate.TemplateId;
                        product.SmsSenderId ??= AppSettings.DefaultSmsDeliveryTemplate.SenderId;
                    }
                    productRepository.Update(product);
                    await productRepository.SaveChangesAsync();
                }
            }

            // Reply-to is pushed to the tone service only for profiles using a custom template
            // with a non-blank reply email.
            if (!string.IsNullOrWhiteSpace(companyProfile.ReplyEmail) && companyProfile.IsUseCustomTemplate == true)
            {
                // First non-null wins. For example, a null CertificateCustomerCode and
                // CustomerCode "C1" give "C1", and both null fall back to the company code.
                string customerCode = company.CertificateCustomerCode ?? company.CustomerCode ?? company.CompanyCode;
                await valdaRiaToneService.UpdateTemplateReplyToAsync(customerCode, companyProfile.ReplyEmail);
            }

            return companyProfile?.CompanyProfileId ?? 0;
        }

        /// <summary>
        /// Writes the uploaded file to the local logo folder as base name plus the upload's
        /// extension. Null file or empty base name does nothing. Other extensions for the same base
        /// are deleted first so only one local logo exists per profile.
        /// </summary>
        private async Task SaveCompanyImageToDisk(IFormFile file, string fileNameWithoutExtension)
        {
            if (file == null || string.IsNullOrEmpty(fileNameWithoutExtension))
                return;

            RemoveDuplicateFile(fileNameWithoutExtension);
            var newFilename = fileNameWithoutExtension + Path.GetExtension(file.FileName);

            // append the data folder and the file name eg 19-00001.jpg
            // then convert the / to \ for windows
            var filepath = string.Format(appSettings.CompanyProfileImagePath, physicalAppPath, newFilename);
            filepath = filepath.Replace('\\', Path.DirectorySeparatorChar);

            // create folder if not exists
            string folderPath = Path.GetDirectoryName(filepath);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            // stream to disk
            using (Stream fileStream = new FileStream(filepath, FileMode.Create))
            {
                await file.CopyToAsync(fileStream);
            }

        }

        /// <summary>
        /// Byte-array counterpart used when refilling the cache from storage. The extension must
        /// include its dot, as Path.GetExtension returns it. Empty or null content is ignored.
        /// </summary>
        private async Task SaveCompanyImageToDisk(byte[] fileContent, string fileNameWithoutExtension,string extension)
        {
            if (fileContent is not { Length: > 0 } || string.IsNullOrEmpty(fileNameWithoutExtension))
                return;

            RemoveDuplicateFile(fileNameWithoutExtension);
            var newFilename = fileNameWithoutExtension + extension;

            // append the data folder and the file name eg 19-00001.jpg
            // then convert the / to \ for windows
            var filepath = string.Format(appSettings.CompanyProfileImagePath, physicalAppPath, newFilename);
            filepath = filepath.Replace('\\', Path.DirectorySeparatorChar);

            // create folder if not exists
            string folderPath = Path.GetDirectoryName(filepath);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            // stream to disk
            await File.WriteAllBytesAsync(filepath, fileContent);

        }
        /// <summary>
        /// Deletes every local file named base.* so a new logo with a different extension does not
        /// leave the old one to be matched first. If the folder does not exist yet, GetFiles
        /// throws. That is only reported, and callers go on to create the folder.
        /// </summary>
        private void RemoveDuplicateFile(string fileNameWithoutExtension)
        {
            // remove duplicate e.g. 20-00001.png and 20-00001.jpg
            try
            {
                var newFileLocation = string.Format(appSettings.CompanyProfileImagePath, physicalAppPath, $"{fileNameWithoutExtension}.*");
                var folderLocation = Path.GetDirectoryName(newFileLocation.Replace('\\', Path.DirectorySeparatorChar));
                var files = Directory.GetFiles(folderLocation, $"{fileNameWithoutExtension}.*");
                if (files.Any())
                {
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception e)
            {

                e.ToExceptionless()
                .SetMessage($"RemoveDuplicateFile: {fileNameWithoutExtension}")
                .Submit();
            }

        }
        /// <summary>
        /// Builds the detailed profile: avatar URL, certificate summary and product. Returns null
        /// when the id is unknown.
        /// </summary>
        public async Task<CompanyProfileViewModel?> GetProfileById(int id)
        {
            var companyProfile = await companyProfileRepository.GetByCompanyProfileId(id);
            if (companyProfile == null)
                return null;
            var profile = mapper.Map<CompanyProfileViewModel>(companyProfile);
            profile.ImageAvatar = await GetImageAvatarPath(profile);

            var emailCert = string.Empty;
            var issueBy = string.Empty;
            var companyCode = companyProfile.CompanyCode;
            var companyName = profile.CompanyName;

            // The tenant company supplies the customer codes used as certificate lookup fallbacks
            // below.
            var company = await companyRepository.GetByGuid(companyProfile.TenantId.Value);

            if (companyProfile.CertType is { })
            {
                // Only an approved Advanced certificate switches to the fixed company's code, name
                // and issuer label. Other cases keep the profile's own code and name with an empty
                // issuer.
                if (companyProfile.IsValdaRiaCertApproved.Equals(CertApprove.Approved))
                {
                    if (companyProfile.CertType == CertType.Advanced)
                    {
                        var valdariaCompany = await companyRepository.GetByCompanyCode(_valdariaCompanyCode);
                        if (valdariaCompany != null)
                        {
                            companyCode = valdariaCompany.CompanyCode;
                            issueBy = _valdariaIssueBy;
                            companyName = valdariaCompany.CompanyName;
                        }
                    }
                }
            }

            // Certificates are searched by company code, then by the tenant's CustomerCode, then
            // by its CertificateCustomerCode, stopping at the first hit. With no hit,
            // CertificateSummary stays unset.
            Certificate? certificate = await valdaRiaToneService.DocsignCertificatesByCompanyCodeAsync(companyCode);
            if (certificate == null)
                certificate = await valdaRiaToneService.DocsignCertificatesByCustomerCodeAsync(company.CustomerCode);
            if (certificate == null)
                certificate = await valdaRiaToneService.DocsignCertificatesByCustomerCodeAsync(company.CertificateCustomerCode);

            if (certificate != null)
            {
                profile.CertificateSummary = new CertificateSummaryViewModel
                {
                    Serial = certificate.CertificateLabel,
                    CompanyName = companyName,
                    ExpireDate = certificate.DateExpired,
                    IssuedDate = certificate.DateValidFrom,
                    IssueBy = issueBy,
                    Email = emailCert
                };
            }

            var product = await productRepository.GetProductByCompanyProfileCode(this.systemUser.CompanyCode, companyProfile.CompanyCode);
            if (product != null)
            {
                profile.ProductCode = product.ProductCode;
                profile.ProductName = product.ProductName;
            }
            return profile;
        }

        /// <summary>
        /// Lists every profile of the same tenant and tax id as the given one, that is its branches
        /// including itself. An unknown id gives an empty list, and a failed lookup is reported and
        /// also gives an empty list. Avatars are not filled in here.
        /// </summary>
        public async Task<List<CompanyProfileViewModel>> GetAllBranchProfilesById(int id)
        {
            var existBranch = await companyProfileRepository.GetByCompanyProfileId(id);
            if (existBranch == null)
                return new List<CompanyProfileViewModel>();

            var companyProfiles = new List<CompanyProfile>();
            try
            {
                companyProfiles = await companyProfileRepository.GetProfilesByTenantAndTaxId(existBranch.TenantId.Value, existBranch.TaxId);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().Submit();
            }
            return await MapToViewModels(companyProfiles);
        }
        public async Task<List<CompanyProfileViewModel>> GetAllChildProfiles(bool includeParent = true)
        {
            var company = await GetUserCompany(systemUser.CompanyCode);
            // Only profiles with branch "00000" remain after the next step.
            var companyProfiles = await companyProfileRepository.GetCompanyProfileByGuidAsync(company.GuId, false);

            // filter out usage of pos terminal data
            companyProfiles = companyProfiles.Where(p => p.BranchNo == "00000").ToList();

            // decided to exclude the parent if requested
            if (!includeParent)
            {
                // Drops whichever profile comes first in the order the repository returned.
                companyProfiles = companyProfiles.Skip(1).ToList();
            }
            var companyViewModels = await MapToViewModels(companyProfiles);

            await SetImageAvatars(companyViewModels);

            return companyViewModels;
        }

        /// <summary>
        /// Flags every profile with this tax id as having requested a certificate and sends one
        /// Teams notification per profile. It returns true in all completed cases, including when
        /// no profile matches.
        /// </summary>
        public async Task<bool> CERRequest(string taxId)
        {
            var companyProfiles = await companyProfileRepository.GetByTaxId(taxId);
            foreach (var companyProfile in companyProfiles)
            {
                await companyProfileRepository.SetCerRequestStatus(companyProfile.CompanyProfileId, true);
                await SendMsTeam(companyProfile);
            }
            return true;
        }


        /// <summary>
        /// Posts a Teams notification built from the profile and its tenant company. The contract
        /// name and email fields both take the tenant's EmailAlert. The flag adds a fixed note
        /// entry and selects the alternative subject text. The info log is written before the send,
        /// and the returned bool is the notification service's result.
        /// </summary>
        private async Task<bool> SendMsTeam(CompanyProfile companyProfile, bool includeeTaxGoNote = false)
        {
            var company = await companyRepository.GetByGuid(companyProfile.TenantId ?? Guid.Empty);
            var msTeamNote = new Dictionary<string, string?>
            {
                {"companyName", companyProfile.CompanyName},
                {"companyNameEn",companyProfile.CompanyNameEn},
                {"taxId",companyProfile.TaxId},
                {"companyCode",companyProfile.CompanyCode},
                {"companyAddress" , companyProfile.Address1 + " " +companyProfile.Address2},
                {"companyTel",companyProfile.PhoneNumber},
                {"contractName",company.EmailAlert},
                {"contractTel",companyProfile.PhoneNumber},
                {"contractEmail",company.EmailAlert},
            };

            if (includeeTaxGoNote)
            {
                msTeamNote.Add("note", "ลูกค้าได้ทำเรื่องขอใบรับรองอิเล็กทรอนิกส์ที่ต้องการใช้ลงลายมือชื่อบน e-Tax invoice ใช้ใบรับรองอิเล็กทรอนิกส์ในชื่อ valdaRia");
            }

            var msTeamsChannel = ConfigType.EmailCustomerUploadPP20ValdaRiaTestLab;
            var note = includeeTaxGoNote ? "ขอใช้ใบรับรองอิเล็กทรอนิกส์ของ valdaRia" : "New Customer Need to request Certificate";
            ExceptionlessClient.Default
                .CreateLog("Sending MS Teams notification successfully", Exceptionless.Logging.LogLevel.Info)
                .AddObject(msTeamsChannel, nameof(ConfigType))
                .AddObject(companyProfile.CompanyCode, nameof(companyProfile.CompanyCode))
                .AddObject(companyProfile.TaxId, nameof(companyProfile.TaxId))
                .AddObject(includeeTaxGoNote, "IncludeNote")
                .Submit();

            return await msTeamNotificationService.SendNotificationFromHtmlTemplate(msTeamNote, "emailToChannelCompanyUploadPP20.html",
                 msTeamsChannel, note);
        }

        /// <summary>
        /// Builds "taxId/logo/fileName" for storage keys. The tax id must already be a single path
        /// segment: "0105/../x" reduces to "x", differs from the input and throws. The file name is
        /// cut to its last segment, so "C:\img\logo.png" becomes "logo.png".
        /// </summary>
        private static string GetLogoRelativePath(string taxId, string fileName)
        {
            if (GetPathSegment(taxId ?? string.Empty) != taxId)
                throw new ArgumentException("Invalid tax id.", nameof(taxId));
            return $"{taxId}/logo/{GetPathSegment(fileName ?? string.Empty)}";
        }

        private static string GetPathSegment(string value)
        {
            // Backslashes are turned into slashes first so Windows-style paths are split on any
            // OS. Empty, "." and ".." are rejected.
            var name = Path.GetFileName(value.Replace('\\', '/'));
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
                throw new ArgumentException("Invalid name.", nameof(value));
            return name;
        }

        private string ReplaceString(string stringValue, string oldValue, string newValue)
        {
            // Used for LIFF lists. After replacing, doubled commas collapse to one and leading or
            // trailing commas are trimmed. For example, ",b" becomes "b".
            return stringValue.Replace(oldValue, newValue).Replace(",,", ",").Trim(',');
        }


        /// <summary>
        /// Turns off custom domains for profiles whose tenant has an active subscription without
        /// the fixed add-on plan code. Profiles are skipped when there is no tenant, no
        /// RefClientId, no subscription data, or the subscription is Inactive or Cancelled. The
        /// existing domain and sender name are passed back with the flag false.
        /// </summary>
        public async Task CheckCustomDomainAddonAsync()
        {
            var companyProfiles = await companyProfileRepository.GetProfileCustomDomainAsync();

            foreach (var companyProfile in companyProfiles.Where(w => w.TenantId.HasValue))
            {
                var companyTenant = await companyRepository.GetByGuid(companyProfile.TenantId.Value);
                if (companyTenant is null || !companyTenant.RefClientId.HasValue)
                    continue;

                var subscription = await clientPortalService.GetCurrentSubscriptionInternalAsync(
                      companyTenant.RefClientId.Value, default);
                if (subscription?.Data == null)
                    continue;

                if (subscription.Data.Status == SubscriptionStatus.Inactive || subscription.Data.Status == SubscriptionStatus.Cancelled)
                    continue;

                if (!subscription.Data.AddonInSubscription.Any(a => a.PlanCode == "CD001"))
                {
                    await companyProfileRepository.UpdateCustomDomainAsync("valdaria system", companyProfile.CompanyProfileId, companyProfile.CustomDomain, companyProfile.CustomSenderName, false);
                }
            }
        }
        /// <summary>
        /// Returns one entry per profile of the company, with the next automatic RD send date
        /// calculated by the repository from the current zoned time.
        /// </summary>
        public async Task<List<CompanyProfileRdDate>> GetNextDateAutoSendRD(string companyCode)
        {
            var companyProfiles = await companyProfileRepository.GetCompanyProfilesByCompanyCodeAsync(companyCode);
            return companyProfiles.Select(it =>

            new CompanyProfileRdDate
            {
                CompanyProfileCode = it.CompanyCode,
                AutoSendRdType = it.AutoSendRdType,
                AutoSendRdCustomDay = it.AutoSendRdCustomDay,
                NextDateAutoSendRd = companyProfileRepository.GetDateAutoSendRD(ZonedDateTime.ZonedDateTimeHelper.Now, ZonedDateTime.ZonedDateTimeHelper.Now, it, 10)
            }).ToList();
        }

        public async Task<CompanyProfileViewModel?> GetCompanyProfileAsync(Guid tantId, string companyCode)
        {
            return mapper.Map<CompanyProfileViewModel?>(await companyProfileRepository.GetCompanyByCodeAndTantIdAsync(tantId, companyCode));
        }

        /// <summary>
        /// Applies a JSON Patch to a profile through its patch DTO. The entity is mapped to the
        /// DTO, the patch is applied, and the DTO is mapped back onto the loaded entity before
        /// saving. Invalid operations throw from ApplyTo before anything is saved. Returns a
        /// message and success flag; an unknown code gives the not-found tuple.
        /// </summary>
        public async Task<(string message, bool isSucceed)> PatchCompanyProfilAsync(JsonPatchDocument<CompanyProfileForPatchDto> patchDoc, string companyCode)
        {
            var companyProfile = await companyProfileRepository.GetCompanyProfileByCompanyCodeAsync(companyCode, true);
            if (companyProfile is null)
            {
                return (message: "Company Profile not found", isSucceed: false);
            }

            var newCompanyProfile = mapper.Map<CompanyProfileForPatchDto>(companyProfile);
            patchDoc.ApplyTo(newCompanyProfile);
            mapper.Map(newCompanyProfile, companyProfile);
            await companyProfileRepository.SaveChangesAsync();

            // for auto-created cert
            var certTypeOperation = patchDoc.Operations.FirstOrDefault(op => op.path.Equals("/CertType", StringComparison.OrdinalIgnoreCase));
            if (certTypeOperation != null)
            {
                if (string.Equals(certTypeOperation.value?.ToString(), "Advanced", StringComparison.OrdinalIgnoreCase))
                {
                    if (companyProfile.TenantId != null)
                    {
                        var cancellationToken = CancellationToken.None;

                        var tenant = await companyRepository.GetByGuid(companyProfile.TenantId!.Value);
                        if (tenant != null)
                        {
                            if (tenant.RefClientId != null)
                            {
                                // Runs only when the profile has a tenant and that tenant has a
                                // RefClientId. HandleUpdateCertType catches its own errors, so the
                                // patch still reports success.
                                await HandleUpdateCertType(companyProfile, tenant.RefClientId!.Value, cancellationToken);
                            }
                        }
                    }
                }
            }

            return (message: "Update Successfully", isSucceed: true);
        }

        /// <summary>
        /// Sets the LIFF and channel token on the named profile within the user's main company. It
        /// copies them to every other profile of that company with the same tax id, then saves all
        /// changes at once. Code and tax id comparisons are exact and case-sensitive.
        /// </summary>
        public async Task<object> UpdateLineLiffByCompanyCode(string companyCode, UpdateLiffRequest lineLiff)
        {
            var companyProfiles = await companyProfileRepository.GetCompanyProfilesByMainCompanyCodeAsync(systemUser.CompanyCode, true);
            var companyProfile = companyProfiles.FirstOrDefault(i => i.CompanyCode.Equals(companyCode));
            if (companyProfile is null)
                return new { status = false, message = "CompanyProfile not found." };
            companyProfile.LineLiff = lineLiff.LineLiff;
            companyProfile.LineChanelAccessToken = lineLiff.LineChanelAccessToken;

            foreach (var profile in companyProfiles)
            {
                if (profile.TaxId.Equals(companyProfile.TaxId) && !profile.CompanyCode.Equals(companyProfile.CompanyCode))
                {
                    profile.LineLiff = lineLiff.LineLiff;
                    profile.LineChanelAccessToken = lineLiff.LineChanelAccessToken;
                }
            }

            await companyProfileRepository.SaveChangesAsync();
            return new { status = true, message = "Update Successfully" };
        }

        /// <summary>
        /// Creates a follow-up task and then sends the Teams note for the certificate request.
        /// Neither step throws: a false send result is logged as a warning and exceptions are
        /// reported.
        /// </summary>
        private async Task HandleUpdateCertType(CompanyProfile companyProfile, int clientId, CancellationToken cancellationToken)
        {
            await CreateTaskOnVenioAsync("ขอใช้ใบรับรองอิเล็กทรอนิกส์ของ valdaRia", "ลูกค้าได้ทำเรื่องขอใบรับรองอิเล็กทรอนิกส์ที่ต้องการใช้ลงลายมือชื่อบน e-Tax invoice ใช้ใบรับรองอิเล็กทรอนิกส์ในชื่อ valdaRia " , clientId, cancellationToken);
            try
            {
                var result = await SendMsTeam(companyProfile, true);
                if (!result)
                {
                    ExceptionlessClient.Default.CreateLog("Failed to send MS Teams notification", Exceptionless.Logging.LogLevel.Warn)
                        .AddObject(companyProfile.CompanyCode, nameof(companyProfile.CompanyCode))
                        .AddObject(companyProfile.TaxId, nameof(companyProfile.TaxId))
                        .Submit();
                }
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .SetMessage("Error sending MS Teams notification")
                    .AddObject(companyProfile.CompanyCode, nameof(companyProfile.CompanyCode))
                    .AddObject(companyProfile.TaxId, nameof(companyProfile.TaxId))
                    .Submit();
            }
        }

        /// <summary>
        /// Creates a task due one day after local now for the client's customer record. It stops
        /// quietly when the client has no customer code or _venioService has no matching contact.
        /// Owners, when present, become the assigned staff. Any exception is reported with the
        /// client id.
        /// </summary>
        private async Task CreateTaskOnVenioAsync(string subject, string desc, int clientId, CancellationToken cancellationToken)
        {
            try
            {
                VenioCreationTaskDto taskCreation = new VenioCreationTaskDto
                {
                    Subject = subject,
                    Note = desc,
                    DateDue = DateTime.Now.AddDays(1),
                };
                //findCustomerCode
                var customerInfo = await clientPortalService.GetCustomerSubscriptionAsync(clientId, cancellationToken);
                var customerCode = customerInfo.CustomerCode;

                if (customerCode == null)
                {
                    return;
                }
                var venioContact = await _venioService.GetCustomerByCustomerCode(customerCode, cancellationToken);
                if (venioContact == null)
                {
                    return;
                }

                taskCreation.CustomerId = venioContact.CustomerId;

                if (venioContact?.Owners != null)
                {
                    taskCreation.AssignStaffCodes = venioContact.Owners;
                }

                await _venioService.CreateTaskAsync(taskCreation, cancellationToken);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .SetMessage("Error Create task to venio")
                    .AddObject(clientId, nameof(clientId))
                    .Submit();
            }
        }
    }
}
