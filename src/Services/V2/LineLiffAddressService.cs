/*
 * Wraps the LINE LIFF address repository and the job task request repository to read, add, update
 * and delete a LINE user's saved addresses, and to link guest records to a LINE user id. Each
 * method checks its key inputs first and returns null or false for a missing id or zero address id
 * without touching a repository. Each method also catches any exception, reports it to
 * Exceptionless tagged "LINE" and "Customer Address", then returns null or false. Callers
 * therefore cannot tell a failed call from an empty or rejected one.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;

namespace valdaRia.Core.Application.Services.V2
{
    public class LineLiffAddressService : ILineLiffAddressService
    {
        private readonly ILineLiffAddressRepository _lineLiffAddressRepository;
        private readonly IJobTaskRequestsRepository _jobTaskRequestsRepository;

        public LineLiffAddressService(ILineLiffAddressRepository lineLiffAddressRepository, IJobTaskRequestsRepository jobTaskRequestsRepository)
        {
            _lineLiffAddressRepository = lineLiffAddressRepository;
            _jobTaskRequestsRepository = jobTaskRequestsRepository;
        }

        /// <inheritdoc/>
        public async Task<List<LineLiffAddress>?> GetAddressByLineUserIdAsync(string lineUserId)
        {
            // An empty or null lineUserId returns null before any query, which is the same value
            // returned after a caught exception.
            try
            {
                if (string.IsNullOrEmpty(lineUserId))
                {
                    return null;
                }

                return await _lineLiffAddressRepository.GetAddressByLineUserIdAsync(lineUserId);

            }
            catch (Exception ex)
            {
                // The error is submitted to Exceptionless and swallowed, so the caller sees only
                // null.
                ex.ToExceptionless().AddTags("LINE", "Customer Address").Submit();
                return null;
            }
        }

        /// <inheritdoc/>
        public async Task<LineLiffAddress?> GetAddressByAddressIdAsync(string lineUserId, long addressId)
        {
            try
            {
                if (string.IsNullOrEmpty(lineUserId))
                {
                    return null;
                }
                return await _lineLiffAddressRepository.GetAddressByAddressIdAsync(lineUserId, addressId);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("LINE", "Customer Address").Submit();
                return null;
            }
        }

        public async Task<LineLiffAddressResponse?> AddLineUserAddressAsync(LineLiffAddress address)
        {
            try
            {
                if (address == null)
                {
                    return null;
                }
                // A fresh GuestGuId is written into the caller's address object before saving,
                // overwriting any value it carried. UpdateLineUserIdByGuestGuIdAsync later uses
                // this id to attach the record to a LINE user.
                address.GuestGuId = Guid.NewGuid();
                var res = await _lineLiffAddressRepository.AddAddressAsync(address);
                // Any status other than HttpStatusCodeSuccess becomes null, so the repository's
                // status details are dropped.
                if (res.status.Code != valdaRia.Domain.Core.Enums.HttpStatusCode.HttpStatusCodeSuccess)
                {
                    return null;
                }
                else
                {
                    return res;
                }
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("LINE", "Customer Address").Submit();
                return null;
            }
        }

        public async Task<bool> UpdateLineUserAddressAsync(LineLiffAddress address)
        {
            try
            {
                // A null address makes IsNullOrEmpty true, so the short-circuit returns false
                // before AddressId is read.
                if (string.IsNullOrEmpty(address?.LineUserId) || address?.AddressId == 0)
                {
                    return false;
                }
                return await _lineLiffAddressRepository.UpdateAddressAsync(address);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("LINE", "Customer Address").Submit();
                return false;
            }
        }

        /// <inheritdoc/>
        public async Task<bool> DeleteLineAddressByKeyAsync(string lineUserId, long addressId)
        {
            try
            {
                // Only a zero addressId is rejected here, and lineUserId goes to the repository as
                // given.
                if (addressId == 0)
                {
                    return false;
                }
                return await _lineLiffAddressRepository.DeleteAddressByKeyAsync(lineUserId, addressId);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("LINE", "Customer Address").Submit();
                return false;
            }
        }

        public async Task<bool> UpdateLineUserIdByGuestGuIdAsync(string lineUserId, Guid guestGuId)
        {
            try
            {
                if (string.IsNullOrEmpty(lineUserId) || guestGuId == Guid.Empty)
                {
                    return false;
                }
                // Both updates run in sequence, and the second runs whatever the first returned.
                // If the first throws, the second is skipped and false is returned.
                var lineLiffResult = await _lineLiffAddressRepository.UpdateLineUserIdByGuestGuIdAsync(lineUserId, guestGuId);
                // The job task repository takes the guid as the string from Guid.ToString().
                var jobTaskRequestsResult = await _jobTaskRequestsRepository.UpdateLineUserIdByGuestGuIdAsync(lineUserId, guestGuId.ToString());
                // The result is true when at least one repository reports an update, so updated
                // addresses with no matching job requests still give true.
                return lineLiffResult || jobTaskRequestsResult;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("LINE", "Customer Address").Submit();
                return false;
            }
        }
    }
}
