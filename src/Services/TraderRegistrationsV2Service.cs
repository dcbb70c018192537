/*
 * Exposes trader registration data in three ways: a grid query, an Excel export, and a status
 * update sent to an external gateway. Grid queries go straight to the repository and come back
 * wrapped in a ResponseMessage. The status update looks up the registration by profile code to get
 * its tax id, then the CPA setting for the same profile to get the gateway endpoint. It posts to a
 * URL built from both and returns false if either lookup finds nothing. The export writes one
 * sheet row per registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Core.Application.Services;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Dynamic;
using System.Net.Http;

public class TraderRegistrationsV2Service : ITraderRegistrationsV2Service
{

    private readonly ITraderRegistrationRepository traderRegistrationRepository;
    private readonly ISystemUser systemUser;
    private readonly ICpaSettingService cpaSettingService;
       /// <summary>
       /// Used in UpdateRegistrationStatus to create the named ebXML client on each call.
       /// </summary>
       private readonly IHttpClientFactory httpClientFactory;
    public TraderRegistrationsV2Service(ITraderRegistrationRepository traderRegistrationRepository, ISystemUser systemUser,
        ICpaSettingService cpaSettingService,
        IHttpClientFactory httpClientFactory)
    {
        this.traderRegistrationRepository = traderRegistrationRepository;
        this.systemUser = systemUser;
        this.cpaSettingService = cpaSettingService;
                this.httpClientFactory = httpClientFactory;
    }
    /// <summary>
    /// The repository result is passed through unchanged as the response payload; no not-found
    /// check is made here.
    /// </summary>
    public async Task<ResponseMessage> GetTraders(MuiDataGridQueryOption adapterRequest)
    {

        var result = await traderRegistrationRepository.GetTraderRegistration(adapterRequest);
        
        return new ResponseMessage(result);
    }

    /// <summary>
    /// Returns false without calling the gateway when no registration or no CPA setting exists for
    /// the profile code. Otherwise it returns whether the gateway answered with a success status
    /// code.
    /// </summary>
    public async Task<bool> UpdateRegistrationStatus(string profileCode, string status)
    {
        // ดึง registration data เพื่อหา taxId
        var registration = await traderRegistrationRepository.FindByProfileCodeAsync(profileCode);
        
        if (registration == null)
        {
            return false;
        }

        // ดึง CPA settings
        var cpaSetting = await cpaSettingService.GetCpaSettingForProfileCodeAsync(profileCode);
        
        if (cpaSetting == null)
        {
            return false;
        }

        // เรียก EBXML API
        var httpClient = httpClientFactory.CreateClient("ebXML");

       
        
        // The path is endpoint, Traders, tax id, a fixed number segment, then status. Both tax id
        // and status are inserted as given.
        var url = $"{cpaSetting.GatewayEndpoint}/Traders/{registration.TaxId}/0994000158441/{status}";
        // Posts with no body; the response is disposed when the method returns, after its status
        // code has been read.
        using var response = await httpClient.PostAsync(url, null);

        return response.IsSuccessStatusCode;
    }

  
    
     /// <summary>
     /// Hands the repository list straight to CreateXlsx, which builds the workbook synchronously.
     /// </summary>
     public async Task<Stream> GetTradersXlsx(string companyCode,ReportQueryXlsx request)
    {
        var datas = await traderRegistrationRepository.GetTradersXlsx(companyCode,request);

        return CreateXlsx(datas);
    }
    
     /// <summary>
     /// Writes five headers in row 1 and one row per registration from row 2. The timestamp keeps
     /// only the date, as day-month-year text, and IsAccepted is written through ToString.
     /// </summary>
     private static Stream CreateXlsx(List<TraderRegistration> datas)
        {
            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("Datas");

                worksheet.TabColor = System.Drawing.Color.Black;
                worksheet.DefaultRowHeight = 12;
                worksheet.Row(1).Height = 20;
                worksheet.Row(1).Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                worksheet.Row(1).Style.Font.Bold = true;
                worksheet.Cells[1, 1].Value = "CompanyName";
                worksheet.Cells[1, 2].Value = "TaxId";
                worksheet.Cells[1, 3].Value = "Timestamp";
                worksheet.Cells[1, 4].Value = "CompanyBranch";
                worksheet.Cells[1, 5].Value = "IsAccepted";
      
                int row = 2;
                foreach (var data in datas)
                {
                    worksheet.Cells[row, 1].Value = data.CompanyName;
                    worksheet.Cells[row, 2].Value = data.TaxId;
                    worksheet.Cells[row, 3].Value = data.Timestamp.ToString("dd-MM-yyyy");
                    worksheet.Cells[row, 4].Value = data.CompanyBranch;
                    worksheet.Cells[row, 5].Value = data.IsAccepted.ToString();
                 
                    
                    row++;
                }

                // The bytes are taken before the package is disposed, and the returned stream
                // starts at position 0.
                return new MemoryStream(package.GetAsByteArray());
            }
        }

}
