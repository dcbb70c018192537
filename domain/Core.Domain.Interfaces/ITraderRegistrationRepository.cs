/*
 * Trader registrations: look one up by profile code, get a MUI data grid page, or get a company's
 * full list for xlsx.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITraderRegistrationRepository : IRepository<TraderRegistration>
{
    Task<TraderRegistration> FindByProfileCodeAsync(string profileCode);
    Task<MuiDataGridResponse<TraderRegistration>> GetTraderRegistration(MuiDataGridQueryOption query);
    Task<List<TraderRegistration>> GetTradersXlsx(string companyCode, ReportQueryXlsx request);
}
