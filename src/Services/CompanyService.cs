/*
 * Serves company data and manages each company's OpenAPI client on the identity server. List and
 * summary queries go straight to the company repository. The OpenAPI methods first resolve the
 * company's system user, the user whose display name is "System", and use its id to find the
 * client and its secrets. Adding a secret creates the client first when none exists. The
 * platform-setting lookup creates and saves a system user before it reads that user's id back.
 */
using AutoMapper;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.ViewModels.OpenApi;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Application.Services
{
  public class CompanyService : ICompanyService
  {
    private readonly ICompanyRepository companyRepository;
    private readonly IIdentityServerService identityServerService;
    private readonly ValdaRiaDbContext dbContext;
    private readonly IMapper mapper;

    public CompanyService(ICompanyRepository companyRepository, IIdentityServerService identityServerService,
      ValdaRiaDbContext dbContext, IMapper mapper)
    {
      this.companyRepository = companyRepository;
      this.identityServerService = identityServerService;
      this.dbContext = dbContext;
      this.mapper = mapper;
    }
    public Task<ListWithIndexOf<CompanyViewModel>> GetCompanies(SyncfusionDataAdapterRequest adapterRequest)
    {
      return this.companyRepository.GetAll(adapterRequest);
    }
    public Task<List<CompanyViewModel>> GetCompanies()
    {
      return this.companyRepository.GetActiveCompanyAsync();
    }
    public Task<ListWithIndexOf<Domain.Models.CompanySummary>> GetCompaiesSummary(SyncfusionDataAdapterRequest adapterRequest)
    {
      return companyRepository.GetCompaiesSummary(adapterRequest);
    }

    /// <summary>
    /// Returns without doing anything when the company has no system user. When the client is
    /// missing, AddOpenApiClient looks up the system user again and creates the client, and only
    /// then is the secret attached.
    /// </summary>
    public async Task AddOpenApiClientSecretAsync(string companyCode, CompanyOpenApiClientSecretModel model)
    {
      var sysUserId = await GetCompanySystemUser(companyCode);
      if (sysUserId == null) return;

      var client = await identityServerService.GetOpenApiClient(sysUserId);
      if (client == null)
      {
        await AddOpenApiClient(companyCode);
      }

      await identityServerService.AddOpenApiClientSecretAsync(sysUserId, model.SecretValue);
    }

    public async Task<List<CompanyOpenApiClientSecretModel>> GetOpenApiClientSecretsAsync(string companyCode)
    {
      var sysUserId = await GetCompanySystemUser(companyCode);
      // A company without a system user gives an empty list, not null.
      if (sysUserId == null) return [];

      var result = await identityServerService.GetOpenApiClientSecrets(sysUserId);
      return mapper.Map<List<CompanyOpenApiClientSecretModel>>(result);
    }

    /// <summary>
    /// Returns the id of the first user whose company code matches and whose display name is
    /// exactly "System", or null if there is none. AsNoTracking keeps the read out of the change
    /// tracker.
    /// </summary>
    private async Task<string?> GetCompanySystemUser(string companyCode)
    {
      return await dbContext
        .Users
        .AsNoTracking()
        .Where(it => it.CompanyCode == companyCode && it.DisplayName == "System")
        .Select(it => it.UserId)
        .FirstOrDefaultAsync();
    }

    public async Task AddOpenApiClient(string companyCode)
    {
      var sysUserId = await GetCompanySystemUser(companyCode);
      if (sysUserId == null) return;

      await identityServerService.CreateOpenApiClientAsync(companyCode, sysUserId);
    }

    public async Task<bool> IsExistedCompanyByCode(string companyCode)
    {
      return await dbContext.Companies.AnyAsync(c => c.CompanyCode == companyCode);
    }

    public async Task<PlatFormSettingModel> GetPlatFormSettingAsync(string companyCode)
    {
      //ถ้ายังไม่มี system user ให้สร้าง แล้ว save ก่อนดึงข้อมูล
      var company = await companyRepository.GetByCompanyCode(companyCode);
      // An unknown company code gives a default model, and no user is created.
      if (company == null)
      {
        return new PlatFormSettingModel();
      }
      // The save comes before the lookup below, which queries the database. Any system user that
      // CreateSystemuser adds is therefore stored before its id is read.
      await companyRepository.CreateSystemuser(company, true);
      await dbContext.SaveChangesAsync();

      var sysUserId = await GetCompanySystemUser(companyCode);

      // A null or empty id also gives a default model.
      if (string.IsNullOrEmpty(sysUserId))
      {
        return new PlatFormSettingModel();
      }
      // OrganizationIdAttendanceSummary is always 0 here.
      return new PlatFormSettingModel
      {
        UserId = sysUserId,
        OrganizationIdAttendanceSummary = 0
      };
    }
  }
}
