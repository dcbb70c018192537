/*
 * Produces a company's email delivery report summary. It first reads the company's day record
 * display limit, then passes that limit with the grid request to the report repository.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Core.Application.Services
{
    public class EmailDeliveryReportService : IEmailDeliveryReportService
    {
        private readonly IEmailDeliveryReportRepository emailRepository;
        private readonly ICompanyRepository companyRepository;

        public EmailDeliveryReportService(
            ICompanyRepository companyRepository,
            IEmailDeliveryReportRepository emailRepository)
        {
            this.companyRepository = companyRepository;
            this.emailRepository = emailRepository;
        }

        /// <summary>
        /// The two calls are awaited in sequence, so a failure in the company lookup stops the
        /// report query from running.
        /// </summary>
        public async Task<ListWithIndexOf<EmailDeliveryReportSummary>> GetEmailReportSummary(string companyCode, SyncfusionDataAdapterRequest adapterRequest)
        {
            var recordDisplayLimit = await companyRepository.GetDayRecordDisplayLimitAsync(companyCode);
            return await emailRepository.GetEmailReportSummary(companyCode, adapterRequest, recordDisplayLimit);
        }
    }
}
