/*
 * Province data access that adds nothing to the generic IRepository members.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IProvinceRepository : IRepository<Province>
{
}
