/*
 * Adds RdProfile and TraderRegistration records passed in by the caller.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IRdResponseService
{
    Task AddRdProfileAsync(RdProfile data);
    Task AddTraderRegisterAsync(TraderRegistration data);
}
