/*
 * Trader registration service: grid results, a status update by profile code, and an xlsx stream.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITraderRegistrationsV2Service
{
    Task<ResponseMessage> GetTraders(MuiDataGridQueryOption adapterRequest);
    Task<bool> UpdateRegistrationStatus(string profileCode, string status);
    Task<Stream> GetTradersXlsx(string companyCode, ReportQueryXlsx request);
}
