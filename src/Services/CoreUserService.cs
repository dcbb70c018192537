/*
 * Builds the current user's profile and user record from an external profile service and local
 * data. FetchCompanyAndCoreUserInfoAsync forwards the request's bearer token to the "Profile"
 * endpoint. It matches the answer to a local user and company, publishes an UpdateUserEvent, and
 * caches the combined result per username for 30 minutes. GetCoreUserInfo and GetCoreSystemUser
 * map that result and set access level and language. For super admins they take the company code
 * from the stored local user. GetCoreUserInfo also adds a company image URL, and GetCoreSystemUser
 * falls back to a system user found by the "sub" claim when no profile is available.
 */
using AutoMapper;
using valdaRia.Core.Domain.Models.Etax;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Delivery.Domain.IntegrationEvents;
using valdaRia.Delivery.Domain.ViewModels;
using EventBus.Abstractions;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using Exceptionless;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Security.Claims;

namespace valdaRia.Core.Application.Services
{
    public class CoreUserService : ICoreUserService
    {
        private readonly IMapper mapper;
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly IMemoryCache memoryCache;
        private readonly ICompanyRepository companyRepository;
        private readonly ICompanyProfileRepository companyProfileRepository;
        private readonly ILanguageRepository languageRepository;
        private readonly IUserRepository userRepository;
        private readonly AppSettings appSettings;
        /// <summary>
        /// Working directory at construction, passed into the CompanyProfileImagePath format string
        /// when searching for image files.
        /// </summary>
        private readonly string physicalAppPath;
        private readonly IEventBus eventBus;

        public CoreUserService(
          IMapper mapper,
          IHttpContextAccessor httpContextAccessor,
          IHttpClientFactory httpClientFactory,
          IMemoryCache memoryCache,
          ICompanyRepository companyRepository,
          ICompanyProfileRepository companyProfileRepository,
          ILanguageRepository languageRepository,
          IOptionsSnapshot<AppSettings> appSettingsOptions,
          IUserRepository userRepository,
          IEventBus eventBus)
        {
            this.mapper = mapper;
            this.httpContextAccessor = httpContextAccessor;
            this.httpClientFactory = httpClientFactory;
            this.memoryCache = memoryCache;
            this.companyRepository = companyRepository;
            this.companyProfileRepository = companyProfileRepository;
            this.languageRepository = languageRepository;
            appSettings = appSettingsOptions.Value;
            physicalAppPath = Directory.GetCurrentDirectory();
            this.userRepository = userRepository;
            this.eventBus = eventBus;
        }


        /// <summary>
        /// Looks up the local user by id and, if found, copies its company code onto the given
        /// object. For a UserInfoViewModel it also sets CompanyName when that company exists. If
        /// the user is not found, the object comes back unchanged.
        /// </summary>
        private async Task<T> OverwriteCompanyData<T>(T user, string userId) where T : valdaRia.Domain.Core.Models.IUser
        {
            Company? company = null;
            User? etaxUser = await userRepository.GetByIdAsync(userId);
            if (etaxUser != null)
            {
                user.CompanyCode = etaxUser.CompanyCode;
                if (user is UserInfoViewModel userInfo)
                {
                    company = await companyRepository.GetByCompanyCode(etaxUser.CompanyCode);

                    if (company != null)
                    {
                        userInfo.CompanyName = company.CompanyName;
                    }
                }
            }

            return user;
        }

        // Respect valdaria's company
        private async Task<UserInfoViewModel> RespectValdaRiaSuperAdminData(UserInfoViewModel userInfo, string userId)
        {
            return await OverwriteCompanyData(userInfo, userId);
        }

        // Respect valdaria's company
        private async Task<User> RespectValdaRiaSuperAdminData(User user, string userId)
        {
            return await OverwriteCompanyData(user, userId);
        }

        private async Task<CoreUser?> FetchCompanyAndCoreUserInfoAsync()
        {
            // The ! assumes an active HTTP context. A missing or empty identity name returns null
            // before any cache or network work.
            var username = this.httpContextAccessor.HttpContext!.User?.Identity?.Name;
            if (string.IsNullOrEmpty(username))
            {
                return null;
            }
            // The key is per username, so user name "x" uses "x_companyAndCoreUserInfo" and users
            // never share an entry.
            var cacheKey = $"{username}_companyAndCoreUserInfo";

            // Check cache first
            if (memoryCache.TryGetValue(cacheKey, out CoreUser? cachedResult))
            {
                // A hit skips the profile call and the event. Changes to the remote profile appear
                // only once the entry is gone.
                return cachedResult;
            }

            // Uses the first Authorization value that starts with "bearer" and a space, in any
            // letter case. With none, the method returns null.
            var token = httpContextAccessor.HttpContext.Request.Headers["Authorization"]
                .FirstOrDefault(h => h != null && h.StartsWith("bearer ", StringComparison.InvariantCultureIgnoreCase));
            if (token == null) return null;

            var client = httpClientFactory.CreateClient("EmpeoClient");
            // Drops the first seven characters, so "bearer abc" is sent as "abc" under the Bearer
            // scheme.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Substring("Bearer ".Length));
            client.DefaultRequestHeaders.Add("x-AppName", "valdaria");
            var httpResult = await client.GetAsync("Profile");
            // A failed status or an empty body returns null and caches nothing, so the next call
            // tries again.
            if (!httpResult.IsSuccessStatusCode || httpResult.Content == null) return null;
            var resultJson = await httpResult.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(resultJson)) return null;
            var profile = JObject.Parse(resultJson);
            var result = profile.ToObject<CoreResponseMessage<CoreUserInfoModel>>();
            CoreUserInfoModel? coreUserInfo;
            if (result.Data == null || (coreUserInfo = result.Data) == null) return null;

            // Make sure user's data is in eTax
            var valdaRiaUser = await userRepository.GetUserByIdAsync(coreUserInfo.UserId);

            Company? company;
            // A user with no local record is matched to a company through the RefClientId in the
            // profile. A known user's stored company code is passed as the company id.
            if (valdaRiaUser == null)
            {
                company = await companyRepository.GetByRefClientId(coreUserInfo.RefClientId);
            }
            else
            {
                company = await companyRepository.GetByIdAsync(valdaRiaUser.CompanyCode);
            }

            // Without a company the method returns null, so no event is published and nothing is
            // cached.
            if (company == null) return null;

            var userDto = new UserDto()
            {
                UserId = coreUserInfo.UserId,
                CompanyCode = company.CompanyCode,
                FullName = coreUserInfo.FullName,
                PictureUrl = coreUserInfo.PictureURL,
                AccessLevel = GetUserAccessLevel(coreUserInfo, valdaRiaUser)
            };

            // Published only on a cache miss that reaches this point, never on a cached hit.
            await eventBus.PublishAsync(new UpdateUserEvent(userDto));

            ExceptionlessClient.Default.CreateLog("CoreUserService.FetchCompanyAndCoreUserInfoAsync", "User login successful", Exceptionless.Logging.LogLevel.Info)
              .SetProperty("Method", "FetchCompanyAndCoreUserInfoAsync")
              .SetProperty("Username", username)
              .SetProperty("UserId", coreUserInfo.UserId)
              .SetProperty("CompanyCode", company.CompanyCode)
              .SetProperty("AccessLevel", userDto.AccessLevel)
              .Submit();
            var coreUser = new CoreUser
            {
                CoreUserInfo = coreUserInfo,
                Company = company,
                ValdaRiaUser = valdaRiaUser
            };
            // Absolute expiry 30 minutes after this call.
            memoryCache.Set(cacheKey, coreUser, TimeSpan.FromMinutes(30));
            return coreUser;
        }

        /// <summary>
        /// A local user's stored level decides: Admin and SuperAdmin pass through, and any other
        /// value becomes User. Without a local user, a role with type 101 for application 104 gives
        /// Admin, and anything else gives User. For example, a new user holding role (101, 104)
        /// gets Admin.
        /// </summary>
        private static int GetUserAccessLevel(CoreUserInfoModel coreUser, User? valdaRiaUser)
        {
            if (valdaRiaUser != null)
            {
                return valdaRiaUser.AccessLevel switch
                {
                    (int)AccessLevel.Admin => (int)AccessLevel.Admin,
                    (int)AccessLevel.SuperAdmin => (int)AccessLevel.SuperAdmin,
                    _ => (int)AccessLevel.User
                };
            }

            if (coreUser.UserRoles.Any(r => r.RoleType == 101 && r.ApplicationId == 104))
            {
                return (int)AccessLevel.Admin;
            }

            return (int)AccessLevel.User;
        }

        private Task<Language> GetLanguageAsync(CoreUserInfoModel coreUser)
        {
            // Only exactly "th-TH" maps to language id 3. Any other value, null included, maps to
            // 1.
            var coreUserLanguageId = coreUser.DefaultLanguage == "th-TH" ? 3L : 1L;
            return this.languageRepository.GetLanguageById(coreUserLanguageId);
        }

        private string? GetImageAvatarPath(CompanyProfile profile)
        {
            // Image files are named "{CompanyProfileId}-{CompanyCode}" with any extension, so
            // profile 5 of company "C1" matches "5-C1.png".
            var fileName = $"{profile.CompanyProfileId}-{profile.CompanyCode}";
            var request = this.httpContextAccessor.HttpContext!.Request;
            var baseUrl = $"{request.Scheme}://{request.Host}{request.PathBase}";
            // The configured format gets the app path as argument 0 and the file pattern as
            // argument 1. Only the directory part of the result is searched.
            var files = Directory.GetFiles(Path.GetDirectoryName(string.Format(appSettings.CompanyProfileImagePath, physicalAppPath, fileName + ".*"))!, fileName + ".*");
            if (files.Any())
            {
                // If several files match, the first one GetFiles returns is used. The URL is built
                // from the request's scheme, host and path base.
                return baseUrl + "/CompanyProfile/" + Path.GetFileName(files[0]);
            }
            return null;
        }
        public async Task<UserInfoViewModel?> GetCoreUserInfo()
        {
            var coreUser = await FetchCompanyAndCoreUserInfoAsync();
            if (coreUser == null)
            {
                return null;
            }

            var coreUserInfo = coreUser.CoreUserInfo;
            var userInfo = this.mapper.Map<UserInfoViewModel>(coreUserInfo);
            // The company is mapped second onto the same object, so where both maps set a member,
            // the company's value is kept.
            _ = this.mapper.Map(coreUser.Company, userInfo);
            // Recomputed from the cached data, using the same rules as the published event.
            userInfo.AccessLevel = GetUserAccessLevel(coreUserInfo, coreUser.ValdaRiaUser);

            var language = await GetLanguageAsync(coreUserInfo);

            userInfo.LanguageId = language.LanguageId;
            userInfo.LanguageCode = language.UniqueCode;

            // Make sure it respect valdaria's company 
            if (coreUser != null && coreUser.ValdaRiaUser != null && coreUser.ValdaRiaUser.AccessLevel == (int)AccessLevel.SuperAdmin)
            {
                // For a super admin, the company code is replaced with the one on the local user
                // record, and CompanyName is reloaded from that company.
                userInfo = await RespectValdaRiaSuperAdminData(userInfo, coreUserInfo.UserId);
            }

            // Profiles are read for the company code that may have just been replaced. Branch
            // "00000" is preferred, else the first profile is used. With no profiles, CompanyImage
            // stays unset.
            List<CompanyProfile> companyProfiles = await companyProfileRepository.GetByCompanyCode(userInfo.CompanyCode);
            if (companyProfiles.Any())
            {
                if (companyProfiles.Exists(w => w.BranchNo == "00000"))
                {
                    var mainBranch = companyProfiles.Find(w => w.BranchNo == "00000");
                    userInfo.CompanyImage = GetImageAvatarPath(mainBranch!);
                }
                else
                {
                    var companyProfile = companyProfiles.FirstOrDefault();
                    userInfo.CompanyImage = GetImageAvatarPath(companyProfile!);
                }
            }
            return userInfo;
        }

        public async Task<User?> GetCoreSystemUser()
        {
            var coreUser = await FetchCompanyAndCoreUserInfoAsync();
            if (coreUser == null)
            {
                // With no profile result (no token, a failed call or no company), falls back to a
                // local system user found by the "sub" claim.
                return await GetSystemUserAsync();
            }

            // Follows the same mapping order as GetCoreUserInfo. It also fills the Language
            // navigation, not just the id.
            var user = mapper.Map<User>(coreUser.CoreUserInfo);
            _ = mapper.Map(coreUser.Company, user);
            user.AccessLevel = GetUserAccessLevel(coreUser.CoreUserInfo, coreUser.ValdaRiaUser);

            var language = await GetLanguageAsync(coreUser.CoreUserInfo);
            user.LanguageId = language.LanguageId;
            user.Language = language;

            // Make sure it respect valdaria's company 
            if (coreUser != null && coreUser.ValdaRiaUser != null && coreUser.ValdaRiaUser.AccessLevel == (int)AccessLevel.SuperAdmin)
            {
                user = await RespectValdaRiaSuperAdminData(user, coreUser.CoreUserInfo.UserId);
            }
            return user;
        }

        private async Task<User?> GetSystemUserAsync()
        {
            // Every step is null-conditional, so a missing context, user or "sub" claim returns
            // null instead of throwing.
            var userClaim = httpContextAccessor?.HttpContext?.User?.FindFirst("sub");
            if (userClaim == null) return null;
            var userId = userClaim.Value;
            if (userId != null)
            {
                return await userRepository.GetSystemUserByIdAsync(userId);
            }

            return null;
        }
    }
}
