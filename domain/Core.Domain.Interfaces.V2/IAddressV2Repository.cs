namespace valdaRia.Core.Domain.Interfaces.V2;

public interface IAddressV2Repository
{
    Task<List<Province>> GetAllProvincesAsync(CancellationToken cancellationToken);
    // keyword: a province code, or free text matched against district names.
    Task<List<District>> GetAllDistrictAsync(string keyword, CancellationToken cancellationToken);
    // keyword: a district code, or free text matched against sub-district names.
    Task<List<SubDistrict>> GetAllSubDistrictAsync(string keyword, CancellationToken cancellationToken);
    // keyword: a sub-district code, or free text matched against post codes.
    Task<List<Post>> GetAllZipCodesAsync(string keyword, CancellationToken cancellationToken);
}
