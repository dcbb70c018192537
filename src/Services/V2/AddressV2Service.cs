/*
 * Serves province, district, sub-district and postcode dropdown lists. It reads rows from the
 * address repository, maps them to AddressDropDownModel with AutoMapper and keeps the mapped lists
 * in the shared IMemoryCache. Each keyword lookup first checks whether its keyword is a plain
 * numeric code of the expected length, and only then reads or fills the cache, so free-text
 * searches always reach the repository. Provinces take no keyword and are cached under one fixed
 * key. An empty or null repository result is never cached and yields a NoData error response with
 * an empty message.
 */
using AutoMapper;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Core.Domain.ViewModels.Addresses;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services.V2
{
    internal class AddressV2Service : IAddressV2Service
    {
        private readonly IAddressV2Repository _addressV2Repository;
        private readonly IMapper mapper;
        private readonly IMemoryCache memoryCache;
        public AddressV2Service(
            IAddressV2Repository addressV2Repository,
            IMapper mapper,
            IMemoryCache memoryCache)
        {
            _addressV2Repository = addressV2Repository;
            this.mapper = mapper;
            this.memoryCache = memoryCache;
        }

        public async Task<ResponseMessage> GetAllDistrictAsync(string keyword, CancellationToken cancellationToken)
        {
            // A province code is exactly two digits, so "10" is cached under
            // "allDistrictOfProvinceCode_10", while "1a" or "100" always go to the repository. An
            // empty keyword passes the digit test but fails the length test.
            bool isProvinceCode = keyword.All(char.IsDigit) && keyword.Length == 2;

            string cacheKey = $"allDistrictOfProvinceCode_{keyword}";
            // A cache hit returns the stored list directly, so later requests for the same code
            // share that one list instance.
            if (isProvinceCode && memoryCache.TryGetValue(cacheKey, out List<AddressDropDownModel>? districts))
            {
                return new ResponseMessage(districts!);
            }

            var result = await _addressV2Repository.GetAllDistrictAsync(keyword, cancellationToken);

            // The null-conditional makes a null result compare as false, so null and empty lists
            // both fall through to the NoData response.
            if (result?.Count > 0)
            {
                var responseData = mapper.Map<List<AddressDropDownModel>>(result);
                if (isProvinceCode)
                {
                    // The entry is stored with no expiration option set here, so it stays until
                    // the cache itself removes it.
                    memoryCache.Set(cacheKey, responseData);
                }
                return new ResponseMessage(responseData);
            }
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.HttpStatusCodeNoData, ""));
        }

        public async Task<ResponseMessage> GetAllProvincesAsync(CancellationToken cancellationToken)
        {
            // One fixed key holds the full province list, shared by every caller.
            string cacheKey = "allProvince";
            if (memoryCache.TryGetValue(cacheKey, out List<AddressDropDownModel>? provinces))
            {
                return new ResponseMessage(provinces!);
            }

            var result = await _addressV2Repository.GetAllProvincesAsync(cancellationToken);

            if (result?.Count > 0)
            {
                var responseData = mapper.Map<List<AddressDropDownModel>>(result);
                memoryCache.Set(cacheKey, responseData);
                return new ResponseMessage(responseData);
            }
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.HttpStatusCodeNoData, ""));
        }

        public async Task<ResponseMessage> GetAllSubDistrictAsync(string keyword, CancellationToken cancellationToken)
        {
            // This uses the same scheme as districts but with a four-digit district code, so
            // "1001" maps to "allSubdistrictOfDistrictCode_1001" and any other keyword bypasses
            // the cache.
            bool isDistrictCode = keyword.All(char.IsDigit) && keyword.Length == 4;

            string cacheKey = $"allSubdistrictOfDistrictCode_{keyword}";
            if (isDistrictCode && memoryCache.TryGetValue(cacheKey, out List<AddressDropDownModel>? subDistricts))
            {
                return new ResponseMessage(subDistricts!);
            }

            var result = await _addressV2Repository.GetAllSubDistrictAsync(keyword, cancellationToken);
            if (result?.Count > 0)
            {
                var responseData = mapper.Map<List<AddressDropDownModel>>(result);
                if (isDistrictCode)
                {
                    memoryCache.Set(cacheKey, responseData);
                }
                return new ResponseMessage(responseData);
            }
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.HttpStatusCodeNoData, ""));
        }

        public async Task<ResponseMessage> GetAllZipCodesAsync(string keyword, CancellationToken cancellationToken)
        {
            // A six-digit sub-district code such as "100101" selects the cached postcode list, and
            // other keywords are looked up uncached.
            bool isSubdistrictCode = keyword.All(char.IsDigit) && keyword.Length == 6;

            string cacheKey = $"allPostcodeOfSubdistrictCode_{keyword}";
            if (isSubdistrictCode && memoryCache.TryGetValue(cacheKey, out List<AddressDropDownModel>? zipcodes))
            {
                return new ResponseMessage(zipcodes!);
            }

            var result = await _addressV2Repository.GetAllZipCodesAsync(keyword, cancellationToken);

            if (result?.Count > 0)
            {
                var responseData = mapper.Map<List<AddressDropDownModel>>(result);
                if (isSubdistrictCode)
                {
                    memoryCache.Set(cacheKey, responseData);
                }
                return new ResponseMessage(responseData);
            }
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.HttpStatusCodeNoData, ""));
        }
    }
}
