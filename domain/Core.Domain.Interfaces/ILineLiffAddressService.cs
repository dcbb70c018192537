/*
 * Service contract with the same parameter shapes as the address repository: a LINE user id plus
 * an address id for single rows, and a guest GUID for setting the LINE user id.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ILineLiffAddressService
{
    Task<List<LineLiffAddress>> GetAddressByLineUserIdAsync(string lineUserId);
    Task<LineLiffAddress> GetAddressByAddressIdAsync(string lineUserId, long addressId);
    Task<LineLiffAddressResponse> AddLineUserAddressAsync(LineLiffAddress address);
    Task<bool> UpdateLineUserAddressAsync(LineLiffAddress address);
    Task<bool> DeleteLineAddressByKeyAsync(string lineUserId, long addressId);
    Task<bool> UpdateLineUserIdByGuestGuIdAsync(string lineUserId, Guid guestGuId);
}
