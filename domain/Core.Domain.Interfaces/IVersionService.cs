/*
 * Service form of reading and updating the version, returning VersionDto.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IVersionService
{
    Task<VersionDto> GetVersion();
    Task<VersionDto> UpdateVersion(string versionNumber);
}
