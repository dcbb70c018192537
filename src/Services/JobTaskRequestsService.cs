/*
 * Handles customer document requests: it lists and counts them for a company, looks them up by
 * request id, LINE user id or LIFF id, and creates and deletes them. Each request is a header row
 * plus a detail row that holds the address as JSON, and both share one request id. AddJobRequest
 * writes both rows and then emails every alert address stored for the company. GetRequestInfo
 * reads the detail row back and fills in the province, district and subdistrict codes from the
 * address repository. Most LINE-facing methods report exceptions to Exceptionless and return null
 * or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using valdaRia.Domain.Core.Models;
using valdaRia.Core.Domain.Interfaces;
using AutoMapper;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Core.Domain.Models;
using Exceptionless;
using ZonedDateTime;
using Newtonsoft.Json;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Domain.Core.Enums;
using valdaRia.Core.Domain.Interfaces.V2;

namespace valdaRia.Core.Application.Services
{
    public class JobTaskRequestsService : IJobTaskRequestsService
    {
        /// <summary>
        /// Dependencies come from the constructor; the header and detail repositories are used
        /// together because a request is split across both tables.
        /// </summary>
        private readonly IMapper mapper;
        private readonly IJobTaskRequestsRepository jobTaskRequestsRepository;
        private readonly IJobTaskDetailRequestsRepository jobTaskDetailRequestsRepository;
        private readonly IEmailService emailService;
        private readonly ICompanyRepository companyRepository;
        private readonly IAddressV2Repository addressV2Repository;
        
        public JobTaskRequestsService(IMapper mapper,
            IJobTaskRequestsRepository jobTaskRequestRepository,
            IJobTaskDetailRequestsRepository jobTaskDetailRequestsRepository,
            IEmailService emailService,
            ICompanyRepository companyRepository,
            IAddressV2Repository addressV2Repository)
        {
            this.mapper = mapper;
            this.jobTaskRequestsRepository = jobTaskRequestRepository;
            this.jobTaskDetailRequestsRepository = jobTaskDetailRequestsRepository;
            this.emailService = emailService;
            this.companyRepository = companyRepository;
            this.addressV2Repository = addressV2Repository;
        }

        public async Task<ResponseMessage> GetJobRequestSummaries(string companyCode, MuiDataGridQueryOption query)
        {
            // A null or empty code is answered with a bad-request message in the response instead
            // of querying the repository.
            if (string.IsNullOrEmpty(companyCode))
            {
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.BAD_REQUEST , "Company code is required."));
            }
            var data = await jobTaskRequestsRepository.GetJobRequestSummaries(companyCode , query);
            return new ResponseMessage(data);
        }

        public async Task<ResponseMessage> GetCountJobRequest(string companyCode)
        {
            // Unlike the summaries call, the company code is passed on without any check.
            var data = await jobTaskRequestsRepository.GetCountNewJobRequest(companyCode);
            return new ResponseMessage(data);
        }

        // line
        public async Task<List<JobTaskRequestDto>> GetJobTaskByLineUserId(string lineUserId)
        {
            // Returns the mapped list on success, or null when anything throws, so callers must
            // treat null as a failure rather than as an empty result.
            try
            {
                var data = await jobTaskRequestsRepository.GetJobRequestByUID(lineUserId);
                return mapper.Map<List<JobTaskRequestDto>>(data);
                
            }
            catch(Exception ex)
            {
                ex.ToExceptionless().AddTags("LINE").Submit();
                return null;
            }
            
        }


        public async Task<bool> DeleteJobTaskByLiffId(string liffId, string companyCode)
        {
            try
            {
                // A blank id returns false before any query is made, just like an id that matches
                // no rows.
                if (string.IsNullOrWhiteSpace(liffId))
                {
                    return false;
                }

                var data = await jobTaskRequestsRepository.GetJobRequestByLiffId(liffId, companyCode);

                if (!data.Any())
                {
                    return false;
                }

                // Only rows still in New status are deleted; requests that have moved to any other
                // status stay in place.
                var dataToDelete = data.Where(item => item.StatusId == (int)JobRequestStatus.New);

                // Rows were found but none are New, so nothing is removed, yet the call still
                // reports success.
                if (!dataToDelete.Any())
                {
                    return true;
                }

                jobTaskRequestsRepository.Remove(dataToDelete);

                // Remove only stages the deletion; the rows are deleted when changes are saved
                // here.
                await jobTaskRequestsRepository.SaveChangesAsync();

                return true;

            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("LINE").Submit();
                return false;
            }
            
        }
        
        public async Task<JobTaskRequestDto> GetJobRequestByRequestId(Guid requestId)
        {
            try
            {
                // An empty Guid cannot match a request, so null is returned without a query, the
                // same value used for a missing or failed lookup.
                if(requestId == Guid.Empty)
                {
                    return null;
                }

                var data = await jobTaskRequestsRepository.GetJobRequestByKey(requestId);

                return mapper.Map<JobTaskRequestDto>(data);
                
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("LINE").Submit();
                return null;
            }
        }

        public async Task<JobTaskRequests> UpdateJobRequestStatus(int statusId, JobTaskRequests currentData)
        {
            // Passes straight through to the repository with no try/catch, so exceptions reach the
            // caller, unlike the lookups above.
            return await jobTaskRequestsRepository.UpdateStatus(statusId, currentData);
        }


        public async Task<JobTaskRequestResponse> GetRequestInfo(Guid jobTaskRequestId, CancellationToken cancellationToken)
        {
            try
            {
                var jobTaskDetailRequest = await jobTaskDetailRequestsRepository.GetJobDetailRequest(jobTaskRequestId);

                if(jobTaskDetailRequest is null)
                {
                    return null;
                }

                // The detail row's Details column holds the Address JSON written by AddJobRequest.
                var address = JsonConvert.DeserializeObject<Address>(jobTaskDetailRequest.Details);
                
                // Logic เดิม จะไม่มี Address code เลยต้อง map ค้น
                if (!string.IsNullOrWhiteSpace(address.ProvinceName))
                {
                    // Each level's code is looked up by exact name match within its parent. If a
                    // name is not found, FirstOrDefault gives null and the lower levels are
                    // skipped. For example, an unknown province name leaves ProvinceCode null, so
                    // neither districts nor subdistricts are queried.
                    var provinces = await addressV2Repository.GetAllProvincesAsync(cancellationToken);
                    address.ProvinceCode = provinces
                        .Where(it => it.ProvinceName == address.ProvinceName)
                        .Select(it => it.ProvinceCode)
                        .FirstOrDefault();
                }
                // The district list is scoped to the province code resolved above, so a district
                // name is only matched inside its own province.
                if (!string.IsNullOrWhiteSpace(address.ProvinceCode) && !string.IsNullOrWhiteSpace(address.DistrictName))
                { 
                    var districts = await addressV2Repository.GetAllDistrictAsync(address.ProvinceCode, cancellationToken);
                    address.DistrictCode = districts
                        .Where(it => it.DistrictName == address.DistrictName)
                        .Select(it => it.DistrictCode)
                        .FirstOrDefault();
                }
                if (!string.IsNullOrWhiteSpace(address.DistrictCode) && !string.IsNullOrWhiteSpace(address.SubdistrictName))
                {
                    var subDistricts = await addressV2Repository.GetAllSubDistrictAsync(address.DistrictCode, cancellationToken);
                    address.SubdistrictCode = subDistricts
                        .Where(it => it.SubDistrictName == address.SubdistrictName)
                        .Select(it => it.SubDistrictCode)
                        .FirstOrDefault();
                }
                // The response is built from the header row attached to the detail row, then given
                // the address with its resolved codes.
                var jobTaskRequestResponse = mapper.Map<JobTaskRequestResponse>(jobTaskDetailRequest.JobTaskRequests);
                jobTaskRequestResponse.Address = address;

                return jobTaskRequestResponse;

            }
            catch (Exception ex)
            {
                // The request id is attached to the report so the failing record can be found; the
                // caller only sees null.
                ex.ToExceptionless()
                .AddTags("LINE", "Document Request")
                .AddObject(jobTaskRequestId, "jobTaskRequestId")
                .Submit();
                return null;
            }
        }

        /// <summary>
        /// The incoming company code loses its last four characters before anything else, so it
        /// must be at least four characters long. The shortened code is used both for the company
        /// lookup and for the stored request.
        /// </summary>
        public async Task<JobTaskRequests> AddJobRequest(JobTaskRequestDelivery data)
        {
            //ถ้าเป็น Old code หลัง - รหัสลูกค้าถ้าเป็น TaxSchema เก่าตัด 0000 ท้าย
            data.CompanyCode = data.CompanyCode.Substring(0, data.CompanyCode.Length-4);
            // A single version 7 Guid is shared by the header and detail rows so that
            // GetRequestInfo can find the detail later by request id.
            Guid jobId = Guid.CreateVersion7();
            var companyInfo = await companyRepository.GetByCompanyCode(data.CompanyCode);
            // EmailAlert is treated as a comma-separated list; for example "a@x, b@y" yields two
            // entries, and each one is trimmed before sending.
            var mailAlert = companyInfo.EmailAlert.Split(',');

            // Reference loops are ignored and nulls are left out of the stored address JSON; the
            // RefDocumentMetadata serialization below uses default settings.
            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore 
            };

            string detailsJsonString = JsonConvert.SerializeObject(data.Address, settings);

            // New requests always start in New status, which is the only status
            // DeleteJobTaskByLiffId will remove.
            JobTaskRequests jobTaskRequestData = new JobTaskRequests()
            {
                JobTaskRequestId = jobId,
                CompanyCode = data.CompanyCode,
                LineUserId = data.LineUserId,
                LiffId = data.LiffId,
                BuyerName = data.Address.CustomerName,
                DocumentNo = data.DocumentNo,
                ReceiptNo = data.ReceiptNo,
                RefDocumentMetadata = JsonConvert.SerializeObject(data.RefDocumentMetadata),
                TaxSchemeId = data.Address.TaxSchemeId,
                EmailAddress = data.Address.EmailAddress,
                PhoneNumber = data.Address.PhoneNumber,
                Total = data.Total,
                DateRequest = data.DateRequest,
                JobType = data.JobType,
                StatusId = (int)JobRequestStatus.New,

                //eTax Audit
                DateCreated = ZonedDateTimeHelper.Now,
                CreatedBy = data.CreateBy,
                DateModified = ZonedDateTimeHelper.Now,
                ModifiedBy = data.ModifiedBy
            };

            JobTaskDetailRequests jobRequestDetail = new JobTaskDetailRequests()
            {
                JobTaskRequestId = jobId,
                Details = detailsJsonString,
            };

            var result = await jobTaskRequestsRepository.AddJobTaskRequest(jobTaskRequestData);
            // The detail row is added after the header row whatever the header call returned.
            await jobTaskDetailRequestsRepository.AddJobDetailRequest(jobRequestDetail);

            //ส่งเมล์เมื่อขอเอกสารสำเร็จ
            RequestInvoiceEmail requestMailModel = new RequestInvoiceEmail()
            {
                companyName = companyInfo.CompanyName,
                countDocument = 1
            };

            // Alert emails go out only when the header insert returned a record; one message is
            // sent per alert address, each with a document count of 1.
            if(result is not null)
            {
                foreach (string email in mailAlert)
                {
                    RabbitMailObject<RequestInvoiceEmail> request = new RabbitMailObject<RequestInvoiceEmail>()
                    {
                        TemplateId = 136,
                        ToEmail = email.Trim(),
                        Subject = "Request Invoice",
                        FromEmail = "Notification@valdaria.com",
                        FromName = "valdaRia",
                        Language = "TH",
                        Data = requestMailModel
                    };
                    await emailService.SendEmail<RequestInvoiceEmail>(request);
                }     
            }

            // Returns the header record from the repository, or null, in which case no emails were
            // sent.
            return result;
        }
    }
}
