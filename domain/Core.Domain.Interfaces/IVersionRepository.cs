/*
 * Reads the stored AppVersion, or updates it to a given version number.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IVersionRepository : IRepository<AppVersion>
{
    Task<AppVersion> GetVersion();
    Task<AppVersion> UpdateVersion(string versionNumber);
}
