/*
 * Address storage keyed by LINE user id plus address id: list, fetch, add, update and delete
 * addresses, and set the LINE user id on addresses tied to a guest GUID.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ILineLiffAddressRepository : IRepository<LineLiffAddress>
{
    Task<List<LineLiffAddress>> GetAddressByLineUserIdAsync(string lineUserId);
    Task<LineLiffAddress> GetAddressByAddressIdAsync(string lineUserId, long addressId);
    Task<LineLiffAddressResponse> AddAddressAsync(LineLiffAddress address);
    Task<bool> UpdateAddressAsync(LineLiffAddress address);
    Task<bool> DeleteAddressByKeyAsync(string lineUserId, long addressId);
    Task<bool> UpdateLineUserIdByGuestGuIdAsync(string lineUserId, Guid guestGuId);
}
