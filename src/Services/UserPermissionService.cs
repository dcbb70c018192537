/*
 * Lists the users of every company that shares a tenant with the current user's company, filtered
 * by optional status and role strings. The companies are resolved through the system user's
 * company code, and the user query then runs without change tracking. Rows are projected straight
 * into view models inside the query.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Etax;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using LinqKit;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Application.Services;

public class UserPermissionService : IUserPermissionService
{
    private readonly IUserRepository userRepository;
    private readonly ICompanyRepository companyRepository;
    private readonly ISystemUser systemUser;

    public UserPermissionService(IUserRepository userRepository, ICompanyRepository companyRepository, ISystemUser systemUser)
    {
        this.userRepository = userRepository;
        this.companyRepository = companyRepository;
        this.systemUser = systemUser;
    }

    public async Task<List<UsersViewModel>> GetUsers(string? keyword, string? statusIds, string? roleIds)
    {
        var currentCompany = await companyRepository.GetByCompanyCode(systemUser.CompanyCode!);
        var companies = await companyRepository.GetCompanyByTenantId(currentCompany.TenantId);
        var companyCodes = companies.Select(s => s.CompanyCode).ToList();
        // Both filters test the strings for contained characters rather than parsing them. A
        // status string containing '4' matches active users, and one containing '2' matches
        // inactive users or those with no flag, so "2,4" returns both. A role string containing
        // "99" matches admins, and one containing '1' matches everyone else. A null or empty
        // string turns that filter off.
        var qry = userRepository.GetAll().AsNoTracking().Where(w =>
            companyCodes.Contains(w.CompanyCode) &&
            
            //Status
            (string.IsNullOrEmpty(statusIds) ||
            (statusIds!.Contains('4') && w.IsActive == true) ||
            (statusIds!.Contains('2') && (w.IsActive == false || w.IsActive == null))) &&

            //Role
            (string.IsNullOrEmpty(roleIds) ||
            (roleIds!.Contains("99") && w.AccessLevel == (int)AccessLevel.Admin) ||
            (roleIds!.Contains('1') && w.AccessLevel != (int)AccessLevel.Admin))
        );

        // StatusId uses the same 4 and 2 codes that the filter accepts, and a null IsActive counts
        // as inactive. EmployeeCode and EmailAddress are fixed to "-", LastName is empty, and
        // DisplayName fills FirstName.
        return await qry.Select(s => new UsersViewModel()
                {
                    UserId = s.UserId,
                    EmployeeCode = "-",
                    FirstName = s.DisplayName,
                    LastName = "",
                    EmailAddress = "-",
                    AccessLevel = s.AccessLevel,
                    RoleName = s.AccessLevel == (int)AccessLevel.Admin ? "Admin" : "Staff",
                    IsActive = s.IsActive == true,
                    StatusId = s.IsActive == true ? 4 : 2,
                    StatusName = s.IsActive == true ? "ใช้งาน" : "ไม่ใช้งาน"
                }).ToListAsync();
    }
}
