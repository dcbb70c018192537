/*
 * Writes and reads the per-document event timeline (history rows) for e-tax documents, always
 * scoped by document number and, for reads, by the current company. Reading collapses repeated
 * acceptances, maps rows to DTOs, fills user details from one bulk user query, numbers entries
 * newest first and splits parseable error descriptions. Single writes build event-specific
 * metadata, choose who the row is attributed to (an imported user, the current non-admin user, or
 * the system) and end in the private InsertTimelineAsync, which stamps the time, stores metadata
 * as JSON and reports failures to Exceptionless without rethrowing. The bulk write prefetches
 * referenced documents and users once, then builds every row in memory and inserts them together.
 */
using AutoMapper;
using valdaRia.Core.Domain.Constants;
using valdaRia.Core.Domain.DTOs;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Etax;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using Exceptionless;
using Newtonsoft.Json;
using System.Linq;
using ZonedDateTime;

namespace valdaRia.Core.Application.Services
{
    public class JobTaskDetailHistoryService : IJobTaskDetailHistoryService
    {
        #region Properties
        public readonly IJobTaskDetailHistoryRepository jobTaskDetailHistoryRepository;
        /// <summary>
        /// Supplies the company code for reads and the current user's id, picture and access level
        /// used to attribute inserted rows.
        /// </summary>
        public readonly ISystemUser systemUser;
        public readonly IMapper mapper;
        public readonly IJobTaskDetailRepository jobTaskDetailRepository;
        public readonly IUserRepository userRepository;
        #endregion

        #region Ctor
        public JobTaskDetailHistoryService(
            IJobTaskDetailHistoryRepository jobTaskDetailHistoryRepository,
            ISystemUser systemUser,
            IMapper mapper,
            IJobTaskDetailRepository jobTaskDetailRepository,
            IUserRepository userRepository)
        {
            this.systemUser = systemUser;
            this.jobTaskDetailHistoryRepository = jobTaskDetailHistoryRepository;
            this.mapper = mapper;
            this.jobTaskDetailRepository = jobTaskDetailRepository;
            this.userRepository = userRepository;
        }
        #endregion

        #region Method

        /// <summary>
        /// Returns null rather than an empty response when the repository yields null; otherwise
        /// the entries are ordered newest first with No running 1..n.
        /// </summary>
        public async Task<ServiceResponseViewModel<List<JobTaskDetailHistoryDto>>> GetTimelineAsync(string eTaxNo, string documentNo)
        {
            var data = await jobTaskDetailHistoryRepository.GetAsync(eTaxNo, documentNo, systemUser.CompanyCode);
            if (data == null) return null;

            // Case re-approve: Set approve with new timeline
            var latestApproved = data.Where(i => i.EventId == (int)EventHistoryType.Accepted).OrderByDescending(i => i.DateCreated).FirstOrDefault();
            // Every Accepted row is removed here and only the newest is added back, and
            // SentToTaxAuthority rows are dropped once any acceptance exists. Example: Accepted at
            // 10:00 and 12:00 plus SentToTaxAuthority at 09:00 leaves only the 12:00 Accepted;
            // with no Accepted rows the SentToTaxAuthority row stays.
            data = data.Where(i =>
            {
                // Case re-approve: Filter set paid with old timeline
                if (i.EventId == (int)EventHistoryType.Accepted) return false;

                // Cases re-approve by customer or resolve error
                // Set approve with the old timeline
                if (latestApproved != null && i.EventId == (int)EventHistoryType.SentToTaxAuthority) return false;

                return true;
            }).ToList();
            // Appending at the end is fine because the list is re-sorted by DateCreated below.
            if (latestApproved != null) data.Add(latestApproved);

            var historyDto = mapper.Map<List<JobTaskDetailHistoryDto>>(data);

            //Get userDto
            var userIds = historyDto.Where(w => !string.IsNullOrWhiteSpace(w.User?.UserId)).Select(s => s.User.UserId).ToList();
            var users = await userRepository.GetUserByIdsAsync(userIds);

            var userDict = users.ToDictionary(k => k.UserId, v => mapper.Map<UserHistoryDto>(v));

            // Descending order makes No 1 the most recent event, e.g. events at 08:00 and 09:00
            // get No 2 and No 1; the final OrderBy(No) keeps this same order.
            var orderedList = historyDto.OrderByDescending(o => o.DateCreated).ToList();
            //Gan return after map to userDto
            for (int i = 0; i < orderedList.Count; i++)
            {
                orderedList[i].No = i + 1;

                if (!string.IsNullOrWhiteSpace(orderedList[i].User?.UserId))
                {
                    var user = userDict.GetValueOrDefault(orderedList[i].User?.UserId);
                    if (user != null)
                    {
                        // Copies the repository user's mapped fields onto the entry's existing
                        // User object in place; entries whose user was not returned keep their
                        // originally mapped user data.
                        mapper.Map<UserHistoryDto, UserHistoryDto>(user, orderedList[i].User);
                    }
                }

                // Xử lí parse data Error Code khi response API error
                if (orderedList[i].Event?.Id == EventHistoryType.Error
                    && orderedList[i].Event.Metadata != null
                    && !string.IsNullOrEmpty(orderedList[i].Event.Metadata.Description))
                {
                    // Code, Title and Description are overwritten only when the parser reports
                    // success; otherwise the raw stored description is returned unchanged.
                    var parsed = RdRejectParser.Parse(orderedList[i].Event.Metadata.Description);

                    if (parsed.IsParsed)
                    {
                        orderedList[i].Event.Metadata.Code = parsed.FullErrorCode;
                        orderedList[i].Event.Metadata.Title = parsed.Title;
                        orderedList[i].Event.Metadata.Description = parsed.Description;
                    }
                }
            }

            // Giữ nguyên thứ tự sao cho như JS
            return new ServiceResponseViewModel<List<JobTaskDetailHistoryDto>>
            {
                Data = orderedList.OrderBy(o => o.No).ToList()
            };
        }

        /// <summary>
        /// Attribution is chosen in this order: an import model of type User is resolved by id; any
        /// other import model forces its own user type with no creator; a present, non-admin
        /// current user with userType User becomes the creator; otherwise a User type is downgraded
        /// to System. Example: an admin calling with the default User type produces a System row
        /// with no creator.
        /// </summary>
        public async Task InsertTimelineAsync(
            string eTaxNo,
            string documentNo,
            string docType,
            string companyCode,
            EventHistoryType historyType,
            UserHistoryType userType = UserHistoryType.User,
            string? data = null,
            string? description = null,
            string? refETaxNo = null,
            string? refDocumentNo = null,
            EventUserImportModel userImportModel = null)
        {
            // Null for events outside the created, email and SMS groups, so such rows get no
            // MetaData.
            var metaData = await SetupData(historyType, docType, companyCode, data, refETaxNo, refDocumentNo);

            var model = new JobTaskDetailHistoryRequestDto()
            {
                EtaxNo = eTaxNo,
                DocumentNo = documentNo,
                CompanyCode = companyCode,
                EventId = historyType,
                UserType = userType,
                Description = description,
                Data = metaData
            };

            if (userImportModel != null && userImportModel.UserType == UserHistoryType.User)
            {
                model.UserType = userImportModel.UserType;
                // When the id is blank or no user is found, no row is written at all.
                await InsertTimelineFromUserIdAsync(model, userImportModel.UserId);
            }
            else if (userImportModel != null)
            {
                model.UserType = userImportModel.UserType;
                await InsertTimelineAsync(model);
            }
            else if (systemUser.User != null && userType == UserHistoryType.User && systemUser.AccessLevel != (int)AccessLevel.Admin)
            {
                // The creator comes from the current user's id and picture, not from any
                // repository lookup.
                await InsertTimelineFromUserAsync(model);
            }
            else
            {
                if (userType == UserHistoryType.User) model.UserType = UserHistoryType.System;

                await InsertTimelineAsync(model);
            }
        }

        private async Task InsertTimelineFromUserIdAsync(JobTaskDetailHistoryRequestDto model, string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return;
            }

            var user = await userRepository.GetUserByIdAsync(userId);

            if (user == null)
            {
                return;
            }

            model.CreatedBy = new UserHistoryDto()
            {
                UserId = user.UserId,
                Url = user.PictureUrl
            };

            await InsertTimelineAsync(model);
        }

        private async Task InsertTimelineFromUserAsync(JobTaskDetailHistoryRequestDto model)
        {
            if (systemUser.User == null)
            {
                return;
            }

            model.CreatedBy = new UserHistoryDto()
            {
                UserId = systemUser.UserId,
                Url = systemUser.PictureUrl
            };

            await InsertTimelineAsync(model);
        }

        /// <summary>
        /// Writes the given user type as is, with no creator and without consulting the current
        /// user.
        /// </summary>
        public async Task InsertTimelineFromSystemAsync(
            string eTaxNo,
            string documentNo,
            string docType,
            string companyCode,
            EventHistoryType historyType,
            UserHistoryType userType,
            string? data = null,
            string? description = null,
            string? refETaxNo = null,
            string? refDocumentNo = null)
        {
            var metaData = await SetupData(historyType, docType, companyCode, data, refETaxNo, refDocumentNo);
            var model = new JobTaskDetailHistoryRequestDto()
            {
                EtaxNo = eTaxNo,
                DocumentNo = documentNo,
                CompanyCode = companyCode,
                EventId = historyType,
                UserType = userType,
                Description = description,
                Data = metaData
            };

            await InsertTimelineAsync(model);
        }
        /// <summary>
        /// Builds metadata per event group and returns null for any other event; only the created
        /// group may hit the database.
        /// </summary>
        private async Task<MetadataHistoryRequestDto> SetupData(
            EventHistoryType historyType,
            string docType,
            string companyCode,
            string? data = null,
            string? refETaxNo = null,
            string? refDocumentNo = null
            )
        {

            var metaData = new MetadataHistoryRequestDto();
            // Xử lý loại metaData theo event
            if (historyType == EventHistoryType.Created
                || historyType == EventHistoryType.UpdateRequest
                || historyType == EventHistoryType.CreatedReversation
                || historyType == EventHistoryType.CreatedAdjustment)
            {
                metaData.DocType = docType;
                // The referenced document is looked up only for adjustment and reversal events
                // with a reference number; Created and UpdateRequest carry just DocType.
                if (!string.IsNullOrWhiteSpace(refDocumentNo) && (historyType == EventHistoryType.CreatedAdjustment || historyType == EventHistoryType.CreatedReversation))
                {
                    JobTaskDetail? jobtaskDetail = null;
                    // Without a reference eTax number the lookup is by document number within the
                    // company; with one it is by the (eTax number, document number) key, which
                    // takes no company code.
                    if (string.IsNullOrWhiteSpace(refETaxNo)) jobtaskDetail = await jobTaskDetailRepository.GetByDocumentNoAsync(refDocumentNo, companyCode);
                    else jobtaskDetail = await jobTaskDetailRepository.GetByKey(refETaxNo, refDocumentNo);

                    // DocumentNo comes from the argument while the other fields come from the
                    // found row; if nothing is found, Document stays unset.
                    if (jobtaskDetail != null) metaData.Document = new MetaDataDocumentHistoryDto()
                    {
                        DocType = jobtaskDetail.DocumentType,
                        ETaxNo = jobtaskDetail.EtaxNo,
                        DocumentNo = refDocumentNo,
                        DateDocument = jobtaskDetail.DateDocument,
                    };
                }
            }
            else if (historyType == EventHistoryType.SentEmail
                || historyType == EventHistoryType.FailedSentEmail
                || historyType == EventHistoryType.DeliveredEmail
                )
            {
                // For email events the free-form data string is the address; for SMS events below
                // it is the phone number.
                metaData.Email = data;

            }
            else if (historyType == EventHistoryType.SentSms
                || historyType == EventHistoryType.FailedSentSms
                || historyType == EventHistoryType.DeliveredSms
                )
            {
                metaData.Tel = data;
            }
            else
            {
                return null;
            }

            return metaData;
        }

        /// <summary>
        /// Final write step shared by every single-row path; the bulk path repeats the same field
        /// handling inline.
        /// </summary>
        private async Task InsertTimelineAsync(JobTaskDetailHistoryRequestDto model)
        {
            //save timeline
            var timeline = mapper.Map<valdaRia.Domain.Core.Models.JobTaskDetailHistory>(model);

            // The timestamp is set here, replacing whatever the mapping produced; metadata is then
            // serialized with null properties omitted, so only the fields set by SetupData appear.
            timeline.DateCreated = ZonedDateTimeHelper.Now;
            //Data
            if (model.Data != null) timeline.MetaData = JsonConvert.SerializeObject(model.Data, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            if (model.CreatedBy != null)
            {
                timeline.CreatedByUserId = model.CreatedBy.UserId;
            }
            // Stored as the enum's integer value, after any downgrade to System made by the
            // caller.
            timeline.CreatedByUserType = (int)model.UserType;

            try
            {
                await jobTaskDetailHistoryRepository.AddAsync(timeline);
            }
            catch (Exception ex)
            {
                // The failure is reported with the request model attached and then swallowed, so
                // callers cannot tell that the row was not saved.
                ex.ToExceptionless().AddObject(model).Submit();
            }
        }

        /// <summary>
        /// Entries are processed in the given order; an empty or null list returns without any
        /// database call.
        /// </summary>
        public async Task InsertTimelineBulkAsync(List<TimelineEntryCreationDto> entries)
        {
            try
            {
                if (entries == null || !entries.Any())
                {
                    return;
                }

                // 1. Prefetch JobTaskDetails (Always query DB for RefDocumentNo)
                var refDocNos = entries
                    .Where(e => !string.IsNullOrEmpty(e.RefDocumentNo))
                    .Select(e => e.RefDocumentNo)
                    .Distinct()
                    .ToList();

                // Stays null when no entry has a reference number; PrepareMetaData only indexes it
                // for entries with a non-blank reference number, so it is never read while null.
                ILookup<string, JobTaskDetail> jobDetailsLookup = null;

                if (refDocNos.Any())
                {
                    // All reference documents are fetched under the first entry's company code, so
                    // a batch is expected to belong to one company.
                    var details = await jobTaskDetailRepository.GetByDocumentNoListAsync(refDocNos, entries.First().CompanyCode);
                    // A lookup rather than a dictionary because one document number can match
                    // several rows with different eTax numbers.
                    jobDetailsLookup = details.ToLookup(x => x.DocumentNo);
                }

                // 2. Prefetch Users (In-Memory Strategy: Fetch ALL needed users in Bulk)
                var userIds = entries
                    .Where(e => !string.IsNullOrWhiteSpace(e.UserImportModel?.UserId))
                    .Select(e => e.UserImportModel.UserId)
                    .Distinct()
                    .ToList();

                // As with the document lookup, it is only indexed when an entry has a non-blank
                // user id, which guarantees it was built.
                ILookup<string, User> usersLookup = null;
                if (userIds.Any())
                {
                    // Truy vấn bulk tất cả userId trong 1 lần DB call
                    var users = await userRepository.GetUserByIdsAsync(userIds);
                    usersLookup = users.ToLookup(u => u.UserId);
                }

                // 3. Process & Map
                var histories = new List<valdaRia.Domain.Core.Models.JobTaskDetailHistory>();
                // One timestamp for the whole batch, so its rows share DateCreated.
                var now = ZonedDateTimeHelper.Now;

                foreach (var entry in entries)
                {
                    // Map Base Fields
                    var requestDto = mapper.Map<JobTaskDetailHistoryRequestDto>(entry);

                    // --- Prepare MetaData ---
                    requestDto.Data = PrepareMetaData(entry, jobDetailsLookup);

                    // --- Determine User Context ---
                    HandleUserContext(requestDto, entry, usersLookup);

                    // --- Mapping to Domain ---
                    var model = mapper.Map<valdaRia.Domain.Core.Models.JobTaskDetailHistory>(requestDto);

                    model.DateCreated = now; // Consistent timestamp for bulk
                    // Taken after HandleUserContext, so it reflects any change to User or System
                    // made there.
                    model.CreatedByUserType = (int)requestDto.UserType;
                    if (requestDto.CreatedBy != null)
                    {
                        model.CreatedByUserId = requestDto.CreatedBy.UserId;
                    }
                    if (requestDto.Data != null)
                    {
                        model.MetaData = JsonConvert.SerializeObject(requestDto.Data, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
                    }

                    histories.Add(model);
                }

                // 4. Bulk Insert
                await jobTaskDetailHistoryRepository.AddRangeAsync(histories);
            }
            catch (Exception ex)
            {
                // An exception from any entry aborts the batch before the insert call and is only
                // reported, with all entries attached.
                ex.ToExceptionless().AddObject(entries).Submit();
            }
        }

        /// <summary>
        /// The in-memory counterpart of SetupData: it never queries the database and returns null
        /// for events outside the three groups.
        /// </summary>
        private MetadataHistoryRequestDto PrepareMetaData(TimelineEntryCreationDto entry, ILookup<string, JobTaskDetail> jobDetailsLookup)
        {
            MetadataHistoryRequestDto metaData = null;

            // Xử lí loại meta data theo event
            if (HistoryGroup.Contains(entry.HistoryType))
            {
                metaData = new MetadataHistoryRequestDto()
                {
                    DocType = entry.DocType
                };

                if ((entry.HistoryType == EventHistoryType.CreatedAdjustment
                    || entry.HistoryType == EventHistoryType.CreatedReversation)
                    && !string.IsNullOrWhiteSpace(entry.RefDocumentNo))
                {
                    // Indexing an ILookup with a missing key yields an empty sequence, so a
                    // document that was not fetched simply leaves Document unset.
                    var candidates = jobDetailsLookup[entry.RefDocumentNo];
                    JobTaskDetail? jobtaskDetail = null;
                    if (!string.IsNullOrWhiteSpace(entry.RefEtaxNo))
                    {
                        // With a reference eTax number both keys must match; without one, the
                        // first candidate in repository order is used.
                        jobtaskDetail = candidates.FirstOrDefault(x => x.EtaxNo == entry.RefEtaxNo);
                    }
                    else
                    {
                        jobtaskDetail = candidates.FirstOrDefault();
                    }

                    if (jobtaskDetail != null)
                    {
                        metaData.Document = new MetaDataDocumentHistoryDto()
                        {
                            DocType = jobtaskDetail.DocumentType,
                            ETaxNo = jobtaskDetail.EtaxNo,
                            DocumentNo = entry.RefDocumentNo,
                            DateDocument = jobtaskDetail.DateDocument,
                        };
                    }
                }
            }
            else if (EmailHistoryGroup.Contains(entry.HistoryType))
            {
                metaData = new MetadataHistoryRequestDto()
                {
                    Email = entry.Data
                };
            }
            else if (SmsHistoryGroup.Contains(entry.HistoryType))
            {
                metaData = new MetadataHistoryRequestDto()
                {
                    Tel = entry.Data
                };
            }

            return metaData;
        }

        /// <summary>
        /// Unlike the single-row path, an imported user who is not found falls through to the
        /// current-user rules instead of skipping the row, and import models of non-User type are
        /// not consulted.
        /// </summary>
        private void HandleUserContext(
            JobTaskDetailHistoryRequestDto model,
            TimelineEntryCreationDto entry,
            ILookup<string, User> userLookup)
        {
            var importModel = entry.UserImportModel;

            if (importModel != null && importModel.UserType == UserHistoryType.User && !string.IsNullOrWhiteSpace(importModel.UserId))
            {
                var user = userLookup[importModel.UserId].FirstOrDefault();
                if (user != null)
                {
                    model.UserType = UserHistoryType.User;
                    model.CreatedBy = new UserHistoryDto
                    {
                        UserId = user.UserId,
                        Url = user.PictureUrl
                    };
                    return;
                }
            }

            // Context Lăcl (Nếu không import từ user)
            if (systemUser.User != null && entry.UserType == UserHistoryType.User && systemUser.AccessLevel != (int)AccessLevel.Admin)
            {
                model.CreatedBy = new UserHistoryDto
                {
                    UserId = systemUser.UserId,
                    Url = systemUser.PictureUrl
                };
                return;
            }

            // No creator could be assigned, so a requested User type is recorded as System.
            if (entry.UserType == UserHistoryType.User)
            {
                model.UserType = UserHistoryType.System;
            }
        }
        #endregion
    }
}
