/*
 * Gets a company's SMS delivery report summary for a Syncfusion data adapter request, bounded by a
 * start date. The company repository supplies that date from the company's day record display
 * limit. The report repository then runs the query with the company code, the request and that
 * date.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Core.Application.Services
{
    public class SmsDeliveryReportService : ISmsDeliveryReportService
    {
        private readonly ICompanyRepository companyRepository;
        private readonly ISmsDeliveryReportRepository smsDeliveryReportRepository;
        
        public SmsDeliveryReportService(
            ICompanyRepository companyRepository,
            ISmsDeliveryReportRepository smsDeliveryReportRepository)
        {
            this.companyRepository = companyRepository;
            this.smsDeliveryReportRepository = smsDeliveryReportRepository;
        }
    

        public async Task<ListWithIndexOf<SmsDeliveryReportSummary>> GetSmsReportSummary(string companyCode, SyncfusionDataAdapterRequest adapterRequest)
        {
            var startDate = await companyRepository.GetDayRecordDisplayLimitAsync(companyCode);

            return await smsDeliveryReportRepository.GetSmsReportSummary(companyCode, adapterRequest, startDate);
        }
    }
}
