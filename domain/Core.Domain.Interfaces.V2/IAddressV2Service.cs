/*
 * Address lookups for provinces, districts, sub-districts and zip codes, each answered as a
 * ResponseMessage; only the province query takes no keyword.
 */
namespace valdaRia.Core.Domain.Interfaces.V2;

public interface IAddressV2Service
{
    Task<ResponseMessage> GetAllDistrictAsync(string keyword, CancellationToken cancellationToken);
    Task<ResponseMessage> GetAllProvincesAsync(CancellationToken cancellationToken);
    Task<ResponseMessage> GetAllSubDistrictAsync(string keyword, CancellationToken cancellationToken);
    Task<ResponseMessage> GetAllZipCodesAsync(string keyword, CancellationToken cancellationToken);
}
