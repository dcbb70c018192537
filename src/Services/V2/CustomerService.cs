/*
 * Wraps customer repository lookups in ResponseMessage results. A null or missing result becomes a
 * DocumentNotFinds error with an empty message, and found data is returned as the payload.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using AutoMapper;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Generator;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using LinqKit;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace valdaRia.Core.Application.Services.V2;

public class CustomerService : ICustomerService
{
    /// <summary>
    /// The only repository any method here reads from; the province, district and sub-district
    /// repositories are stored but not called.
    /// </summary>
    private readonly ICustomerRepository customerRepository;
    private readonly IProvinceRepository provinceRepository;
    private readonly IDistrictRepository districtRepository;
    private readonly ISubDistrictRepository subDistrictRepository;

    public CustomerService(ICustomerRepository customerRepository,
        IProvinceRepository provinceRepository,
        ISubDistrictRepository subDistrictRepository,
        IDistrictRepository districtRepository)
    {
        this.customerRepository = customerRepository;
        this.provinceRepository = provinceRepository;
        this.districtRepository = districtRepository;
        this.subDistrictRepository = subDistrictRepository;
    }

    /// <summary>
    /// Returns MissingParameters for a null or empty company code before any repository call. The
    /// paging and filtering in query are passed through to GetCustomerSummary untouched.
    /// </summary>
    public async Task<ResponseMessage> GetCustomerSummaries( string companyCode, MuiDataGridQueryOption query)
    {
        if (string.IsNullOrEmpty(companyCode))
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.MissingParameters,
                "Company code is required."));
        }

        var summary = await customerRepository.GetCustomerSummary(companyCode,query);

        // Only a null Result counts as not found. An empty but non-null result is returned as
        // success, wrapped with its summary object.
        if (summary.Result == null)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentNotFinds, ""));
        }

        return new ResponseMessage(summary);
    }

    /// <summary>
    /// Uses GetBySomeTaxId, while GetByTaxId below calls GetByKey with the same two arguments. Both
    /// wrap a null result as DocumentNotFinds.
    /// </summary>
    public async Task<ResponseMessage> GetCustomerByTaxId(string customerTaxId, string companyCode)
    {
        var customer = await customerRepository.GetBySomeTaxId(customerTaxId,companyCode);

        if (customer == null)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentNotFinds, ""));
        }

        return new ResponseMessage(customer);
    }

    public async Task<ResponseMessage> GetByTaxId (string customerTaxId, string companyCode)
    {
        var customer = await customerRepository.GetByKey(customerTaxId,companyCode);

        if (customer == null)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentNotFinds, ""));
        }

        return new ResponseMessage(customer);
    }

}
