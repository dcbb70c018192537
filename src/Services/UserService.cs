/*
 * Keeps the application's own user records in step with an external identity service. Lookups add
 * a language code and a company image URL. Switching company replaces a user's product
 * authorizations. Creating a user reuses or registers an identity account by email before writing
 * the local row, and new accounts get a generated password and a welcome email. The repositories,
 * the token HTTP client and the working directory captured at construction are shared by every
 * method. Because AddUser reads the identity account back by email, the account must exist before
 * it is called.
 */
using AutoMapper;
using AutoMapper.Internal;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;
using Gofive.RabbitMail.Client.Common;
using IdentityServer.Client;
using IdentityServer.Client.Models;
using Jering.Javascript.NodeJS;
using LinqKit;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Mjml.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading.Tasks;
using ZonedDateTime;

namespace valdaRia.Core.Application.Services
{
    public class UserService : IUserService
    {
        private readonly IMapper mapper;
        private readonly IUserRepository userRepository;
        private readonly IUserAuthorizationRepository userAuthorizationRepository;
        private readonly IProductRepository productRepository;
        private readonly ISystemUser systemUser;
        private readonly ILanguageRepository languageRepository;
        private readonly ICompanyProfileRepository companyProfileRepository;
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly IIdentityServerService identityServerService;
        private readonly IIdentityServerClient identityServerClient;
        private readonly AppSettings appSettings;
        /// <summary>
        /// Working directory captured once at construction; it is substituted as argument {0} into
        /// the CompanyProfileImagePath format when searching for company images.
        /// </summary>
        private readonly string physicalAppPath;
        private readonly IEmailService emailService;
        /// <summary>
        /// Created once per service instance from the factory and used only to post the token
        /// request in SendWelcomeEmail.
        /// </summary>
        private readonly HttpClient httpClient;
        public UserService(IUserRepository userRepository, IMapper mapper, IUserAuthorizationRepository userAuthorizationRepository, IProductRepository productRepository, ISystemUser systemUser, ILanguageRepository languageRepository, ICompanyProfileRepository companyProfileRepository, IOptionsSnapshot<AppSettings> appSettingsOptions, IHttpContextAccessor httpContextAccessor, IIdentityServerService identityServerService,IEmailService emailService,IIdentityServerClient identityServerClient,IHttpClientFactory httpClientFactory)
        {
            this.userRepository = userRepository;
            this.mapper = mapper;
            this.userAuthorizationRepository = userAuthorizationRepository;
            this.productRepository = productRepository;
            this.systemUser = systemUser;
            this.languageRepository = languageRepository;
            this.companyProfileRepository = companyProfileRepository;
            this.appSettings = appSettingsOptions.Value;
            this.httpContextAccessor = httpContextAccessor;
            this.identityServerService = identityServerService;
            this.physicalAppPath = System.IO.Directory.GetCurrentDirectory();
            this.emailService = emailService;
            this.identityServerClient = identityServerClient;
            httpClient = httpClientFactory.CreateClient();
        }

        /// <summary>
        /// Returns null when no local user exists. The language code is looked up only when the
        /// user has a LanguageId. CompanyImage stays unset when the company has no profiles.
        /// </summary>
        public async Task<UserInfoViewModel> GetUserInfoById(string userId)
        {
            var userInfo = await userRepository.GetUserByIdAsync(userId);
            if (userInfo == null)
            {
                return null;
            }
            var userInfoViewModel = mapper.Map<UserInfoViewModel>(userInfo);
            if (userInfo.LanguageId is not null)
            {
                userInfoViewModel.LanguageId = userInfo.LanguageId.Value;
                var language = await languageRepository.GetLanguageById(userInfoViewModel.LanguageId);
                userInfoViewModel.LanguageCode = language.UniqueCode;
            }
            var profiles = await companyProfileRepository.GetByCompanyCode(userInfoViewModel.CompanyCode);
            if (profiles.Any())
            {
                // A profile with branch number "00000" is preferred for the image; otherwise the
                // first profile returned is used.
                if (profiles.Exists(w => w.BranchNo == "00000"))
                {
                    var profile = profiles.Find(w => w.BranchNo == "00000");
                    userInfoViewModel.CompanyImage = GetImageAvatarPath(profile);
                }
                else
                {
                    var profile = profiles.FirstOrDefault();
                    userInfoViewModel.CompanyImage = GetImageAvatarPath(profile);
                }
            }

            return userInfoViewModel;
        }
        private string GetImageAvatarPath(CompanyProfile profile)
        {
            var avatarName = $"{profile.CompanyProfileId}-{profile.CompanyCode}";
            var request = httpContextAccessor.HttpContext.Request;
            var fullPath = $"{request.Scheme}://{request.Host}{request.PathBase}";

            string physicalPath = string.Format(appSettings.CompanyProfileImagePath, physicalAppPath, avatarName + ".*");
            // Only the directory part of the formatted path is scanned; the wildcard file name is
            // passed separately as the search pattern.
            var scanResult = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(physicalPath), avatarName + ".*");
            if (scanResult.Any())
                return fullPath + "/CompanyProfile/" + System.IO.Path.GetFileName(scanResult[0]);

            return null;
        }
        /// <summary>
        /// Returns false for an unknown user and true without changes when the user is already on
        /// the requested company.
        /// </summary>
        public async Task<bool> SwitchCompany(string userId, string companyCode)
        {
            var user = await userRepository.GetByIdAsync(userId);
            if (user is null)
            {
                return false;
            }
            if (user.CompanyCode == companyCode)
            {
                return true;
            }
            user.CompanyCode = companyCode;
            userRepository.Update(user);

            // Every existing authorization row for the user is removed before new rows for the
            // target company are staged.
            var userAuthorizations = await userAuthorizationRepository.GetByUserId(userId);
            if (userAuthorizations != null)
            {
                userAuthorizationRepository.Remove(userAuthorizations   );
            }
            var products = await productRepository.GetProductByCompany(companyCode);
            if (products != null)
            {
                // Distinct yields one authorization per product code even when several products
                // share a code; each row uses the code as its SectionName.
                foreach (var productCode in products.Select(s => s.ProductCode).Distinct().ToList())
                {
                    var userAuthorization = new UserAuthorization()
                    {
                        UserId = userId,
                        ProductCode = productCode,
                        SectionName = productCode,
                        IsActive = true,
                        DateCreated = ZonedDateTimeHelper.Now,
                        CreatedBy = systemUser.Username,
                        DateModified = null,
                        ModifiedBy = null
                    };
                    userAuthorizationRepository.Add(userAuthorization);
                }
            }
            // The result is true when the user repository's save writes rows. The authorization
            // repository is saved on its own only when that first save reports zero rows.
            var result = await userRepository.SaveChangesAsync() > 0;
            if(!result)
            {
                result = await userAuthorizationRepository.SaveChangesAsync() > 0;
            }
            return result;
        }



        /// <summary>
        /// Wraps any payload in a ResponseMessage and sets its status code; every public method
        /// that returns a ResponseMessage builds it through this helper or the error helper below.
        /// </summary>
        private static ResponseMessage CreateResponse(object value, HttpStatusCode httpStatusCode)
        {
            return new ResponseMessage(value)
            {
                status = { Code = httpStatusCode  }
            };
        }

        /// <summary>
        /// Produces an error body holding a single MessageError with the given description and
        /// sub-code.
        /// </summary>
        private static ResponseMessage CreateResponseError(string description, string subCode, HttpStatusCode httpStatusCode)
        {
            return CreateResponse(new ResponseMessage.ResponseError
            {
                Errors = { new ResponseMessage.MessageError
                {
                    Description = description,
                    SubCode = subCode
                } }
            }, httpStatusCode);
        }
        /// <summary>
        /// Two paths follow. If an identity account already exists for the email, it is accepted
        /// only when no local row holds its id; otherwise the request fails with sub-code E1111. If
        /// no account exists, one is registered first, then the local row, authorization, log entry
        /// and welcome email follow in that order.
        /// </summary>
        public async Task<ResponseMessage> CreateUser(CreateUser userData)
        {
            var existingUser = await identityServerService.GetUserByEmail(userData.Email);
            string userId = null;
            ////add user id ลง db taxgo
            if (existingUser is not null)
            {
                userId = existingUser.UserId;
                var resultAvailable = await IsIdAvailable(userId);
                if (resultAvailable == true)
                {
                    await AddUser(userData);
                    var userInfo = await GetUserInfoById(userId);
                    // The company code comes from the local row just written, which is the one
                    // supplied in userData.
                    await CreateUserAuthorization(userId, userInfo.CompanyCode);
                    return CreateResponse(userInfo, HttpStatusCode.OK);
                }
                else
                {
                    return CreateResponseError("มี Email อยู่ในระบบแล้ว", "E1111", HttpStatusCode.BadRequest);
                }
            }
            else
            {
                // The generated password is a version-7 GUID string with the suffix "aA@", which
                // adds upper-case, lower-case and symbol characters. The same value is later
                // placed in the token request.
                var password=Guid.CreateVersion7().ToString()+"aA@";
                var newUser = new RegisterUserViewModel(userData.Email, userData.Email, password, password, userData.PhoneNumber, userData.DisplayName);
                var createdUser = await identityServerService.CreateNewUser(newUser);
                // Runs after CreateNewUser because AddUser reads the newly created account back by
                // email to obtain its UserId.
                await AddUser(userData);
                await CreateUserAuthorization(createdUser.UserId, userData.CompanyCode);
                ExceptionlessClient.Default.CreateLog("Create New User", Exceptionless.Logging.LogLevel.Info)
                    .AddTags("Create New User")
                    .AddObject(new { userData.Email, userData.PhoneNumber, userData.DisplayName })
                    .Submit();
                var userInfo = await GetUserInfoById(createdUser.UserId);
                await SendWelcomeEmail(userData.Email, password);

                return CreateResponse(userInfo, HttpStatusCode.OK);
            }
        }
        /// <summary>
        /// Unlike SwitchCompany, only the first product of the company is granted, under the
        /// section "ClientPortal". Returns false when the company has no products.
        /// </summary>
        private async Task<bool> CreateUserAuthorization(string userId,string companyCode)
        {
            var products = await productRepository.GetProductByCompany(companyCode);
            if(products.Any())
            {
                var product = products.First();
                return await userAuthorizationRepository.CreateUserAuthorization(userId,product.ProductCode,product.CompanyCode, "ClientPortal");
            }
            return false;
        }
        /// <summary>
        /// Returns the identity account for the email rather than a flag; callers treat null as "no
        /// account".
        /// </summary>
        public async Task<UserViewModel> IsEmailAvailable(string email)
        {
            return await identityServerService.GetUserByEmail(email);
        }
        /// <summary>
        /// True when no local user row has this id.
        /// </summary>
        public async Task<bool> IsIdAvailable(string userId)
        {
            return !await userRepository.GetAll().AnyAsync(c => c.UserId == userId);
        }
        public async Task<ResponseMessage> CheckEmailAvilability(string email)
        {
            var pattern = @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$";
            if (!Regex.IsMatch(email, pattern))
            {
                return CreateResponseError("รูปแบบ Email ไม่ถูกต้อง", "E1102", HttpStatusCode.BadRequest);
            }
            var existingUser = await IsEmailAvailable(email);
            EmailCheckResultModel model = new EmailCheckResultModel
            {
                IsAvailable = existingUser is null || await IsIdAvailable(existingUser.UserId)
            };
            return CreateResponse(model, HttpStatusCode.OK);
        }
        /// <summary>
        /// Relies on the identity account already existing. The row is saved immediately, so it is
        /// committed before any authorization work begins.
        /// </summary>
        private async Task AddUser(CreateUser userData)
        {
            var user = await identityServerService.GetUserByEmail(userData.Email);
            var userEntity = new User
            {
                UserId = user.UserId,
                CompanyCode = userData.CompanyCode,
                IsActive = true,
                DateCreated = ZonedDateTimeHelper.Now,
                CreatedBy = systemUser.Username,
                DisplayName = userData.DisplayName,
                AccessLevel = userData.AccessLevel,
                LanguageId =userData.LanguageId,
            };
            userRepository.Add(userEntity);
            await userRepository.SaveChangesAsync();
        }

        /// <summary>
        /// Returns true only when the token request succeeds and the email is sent. On a
        /// non-success status, no email is sent and false is returned.
        /// </summary>
        public async Task<bool> SendWelcomeEmail(string email, string password,string userId = null, bool fromButton = false)
        {
            // When resent by user id with fromButton set, the passed email and password are
            // replaced. The account's own email is used, and a freshly generated password is set
            // in the identity service.
            if (!string.IsNullOrEmpty(userId) && fromButton==true)
            {
                var user = await identityServerClient.GetUserDetail(userId);
                password = Guid.CreateVersion7().ToString() + "aA@";
                email = user.Email;
                await identityServerClient.ChangePassword(user.UserId, password);
            }

            // Form fields for an OAuth2 resource-owner password grant, signing in as the user with
            // the client credentials from settings.
            var keyValues = new List<KeyValuePair<string,string>>()
            {
                new KeyValuePair<string,string>("username",email),
                new KeyValuePair<string,string>("grant_type","password"),
                new KeyValuePair<string,string>("password",password),
                new KeyValuePair<string,string>("client_id",appSettings.ClientId),
                new KeyValuePair<string,string>("client_secret",appSettings.ClientSecret)  
            };
            var tokenResponse =  await httpClient.PostAsync(appSettings.AddressGetToken,new FormUrlEncodedContent(keyValues));
           
            if (tokenResponse.IsSuccessStatusCode)
            { 
                // The access_token value is read from the JSON response; it is null if the field
                // is absent.
                var jsonResult = JObject.Parse(await tokenResponse.Content.ReadAsStringAsync());
                string? accessToken = (string?)jsonResult["access_token"];
                // Send welcome email to the newly created user
                var subject = "Welcome to eTexGo";

                // The template is read from disk on every call. It is HTML with {{PortalUrl}} and
                // {{accessToken}} placeholders that are replaced before sending.
                var mjmlFilePath = System.IO.Path.Combine(appSettings.TemplatePath, "valdaria.html");
                var htmlBody = await System.IO.File.ReadAllTextAsync(mjmlFilePath);
                htmlBody = htmlBody.Replace("{{PortalUrl}}", appSettings.PortalUrl);
                htmlBody = htmlBody.Replace("{{accessToken}}", accessToken);
                await emailService.SendAsync(email, htmlBody, subject);
                  return true;
            }
            return false;
        }
    }
}
