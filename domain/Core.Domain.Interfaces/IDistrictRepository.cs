/*
 * Repository contract for District entities that adds nothing beyond IRepository<District>.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IDistrictRepository : IRepository<District>
{
}
