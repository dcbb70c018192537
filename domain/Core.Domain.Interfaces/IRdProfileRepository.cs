/*
 * RdProfile data access that adds a lookup by profile code.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IRdProfileRepository : IRepository<RdProfile>
{
    Task<RdProfile> FindByProfileCodeAsync(string profileCode);
}
