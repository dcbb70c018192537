/*
 * Keeps per-company document numbering settings: it checks that a company code belongs to the
 * caller's tenant, then creates or updates settings for each document code, reads them back, and
 * checks whether a prefix is taken. CreateOrUpdateRunningNumberSettings loads the company's rows
 * and the document list. On a first setup it inserts the valid configs. Otherwise it deactivates
 * each document's active rows, then reactivates a matching inactive row, updates the active row or
 * adds a new one, and saves updates before additions. It then rereads the saved rows, publishes a
 * change event for the requested documents and logs through Exceptionless.
 */
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.ViewModels.RunningNumberSetting;
using valdaRia.Core.Generator.Events;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Exceptionless;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services
{
    public class RunningNumberSettingService : IRunningNumberSettingService
    {
        private readonly IRunningNumberSettingRepository _runningNumberSettingRepository;
        /// <summary>
        /// Supplies both the company code used to find the caller's tenant and the user id stamped
        /// into the audit fields.
        /// </summary>
        private readonly ISystemUser _systemUser;
        private readonly IDocumentRepository _documentRepository;
        private readonly EventBus.Abstractions.IEventBus _eventBus;
        private readonly ICompanyProfileRepository _companyProfileRepository;
        private readonly ICompanyRepository _companyRepository;

        public RunningNumberSettingService(
            IRunningNumberSettingRepository runningNumberSettingRepository,
            ISystemUser systemUser,
            IDocumentRepository documentRepository,
            EventBus.Abstractions.IEventBus eventBus,
            ICompanyProfileRepository companyProfileRepository,
            ICompanyRepository companyRepository)
        {
            _runningNumberSettingRepository = runningNumberSettingRepository;
            _systemUser = systemUser;
            _documentRepository = documentRepository;
            _eventBus = eventBus;
            _companyProfileRepository = companyProfileRepository;
            _companyRepository = companyRepository;
        }

        /// <summary>
        /// Returns true only when companyCode is non-empty, the current user's own company code
        /// resolves to a non-empty tenant id, and that tenant has a profile with companyCode. The
        /// tenant comes from the user, not from the argument.
        /// </summary>
        private async Task<bool> CompanyCodeValidation(string companyCode)
        {
            if (string.IsNullOrEmpty(companyCode))
            {
                return false;
            }
            var tenantId = await _companyRepository.GetGuidByCompanyCode(_systemUser.CompanyCode);
            if (tenantId == Guid.Empty)
            {
                return false;
            }
            var companyProfile = await _companyProfileRepository.GetCompanyByCodeAndTantIdAsync(tenantId, companyCode);
            return companyProfile != null;
        }

        public async Task<ResponseMessage> CreateOrUpdateRunningNumberSettings(RunningNumberSettingRequestModel payload)
        {
            var companyCode = payload.CompanyCode;
            if (!await CompanyCodeValidation(companyCode))
            {
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.INVALID, "Company is invalid."));
            }

            var runningNumberSettings = await _runningNumberSettingRepository.GetByCompanyCode(companyCode);
            // The document list is the set of valid document codes: configs whose code is missing
            // from it are ignored in both branches.
            var documents = _documentRepository.GetDocuments();

            // Check if this is first time setup (no existing records)
            if (runningNumberSettings.Count == 0)
            {
                // First time setup: Create all configurations from request
                foreach (var config in payload.Configs)
                {
                    // Check if DocumentCode exists in DOCUMENT table
                    if (documents.All(a => a.DocumentCode != config.DocumentCode))
                    {
                        // Skip if document doesn't exist (invalid DocumentCode)
                        continue;
                    }
                    var startNumber = ParseStartNumber(config.StartNumber);
                    // The empty list returned by the repository is reused to collect the new rows.
                    // Here the rows take payload.IsActive, while the update branch below creates
                    // its new rows as active.
                    runningNumberSettings.Add(CreateNewRunningNumberSettingModel(config, payload.RunningType, startNumber, companyCode, payload.IsActive, _systemUser.UserId));
                }
                await _runningNumberSettingRepository.AddRangeAsync(runningNumberSettings);
            }
            else
            {                     
                var newRunningNumberSettings = new List<RunningNumberSetting>();

                // Walks every known document code rather than the payload's configs. A document
                // left out of the payload still has its active rows switched off by the loop
                // below.
                foreach (var documentCode in documents.Select(s => s.DocumentCode))
                {
                    var newSetting = payload.Configs.FirstOrDefault(f => f.DocumentCode == documentCode);
                    // Picked before the loop below clears IsActive on every active row of this
                    // document.
                    var activeSetting = runningNumberSettings.FirstOrDefault(f => f.DocumentCode == documentCode && f.IsActive == true);
                    var updateIsActiveSettings = runningNumberSettings.Where(f => f.DocumentCode == documentCode && f.IsActive == true);
                    foreach (var setting in updateIsActiveSettings.ToList())
                    {
                        setting.IsActive = false;
                        UpdateAuditFields(setting, _systemUser.UserId);
                    }
                    // Looks for an inactive row with the same document, prefix and running type as
                    // the incoming config. It stays null when the payload has no config for this
                    // document. Because the loop above has just cleared IsActive, the previously
                    // active row can match here as well.
                    var alreadyCancelledSetting = runningNumberSettings.FirstOrDefault(f =>
                                newSetting != null
                                && f.DocumentCode == documentCode
                                && f.Prefix == newSetting.Prefix
                                && f.RunningType == payload.RunningType
                                && !f.IsActive);

                    // Nothing to change for a document that has no rows and no incoming config. If
                    // only the config is missing, the active rows simply stay deactivated.
                    if (activeSetting == null && alreadyCancelledSetting == null && newSetting == null)
                    {
                        continue;
                    }

                    // Update / add new setting by document code
                    if (newSetting != null)
                    {
                        var startNumber = ParseStartNumber(newSetting.StartNumber);
                        // No active row and no matching inactive row for this document means a
                        // fresh active row.
                        if (activeSetting == null && alreadyCancelledSetting == null && newSetting != null)
                        {
                            newRunningNumberSettings.Add(CreateNewRunningNumberSettingModel(newSetting, payload.RunningType, startNumber, companyCode, true, _systemUser.UserId));
                            continue;
                        }
                        if (alreadyCancelledSetting != null)
                        {
                            // Highest last-issued number across all rows with this document,
                            // prefix and running type, or 0 when there are none.
                            var maxEndNumber = runningNumberSettings
                                .Where(s => s.DocumentCode == documentCode
                                            && s.Prefix == newSetting.Prefix
                                            && s.RunningType == payload.RunningType)
                                .Max(s => (int?)s.EndNumber) ?? 0;

                            alreadyCancelledSetting.IsActive = payload.IsActive;
                            alreadyCancelledSetting.StartNumber = startNumber;
                            // Never lets the counter fall below a number already issued. With
                            // start 100, row end 57 and max 80 the result is 99, so 100 comes
                            // next. With start 10 it becomes max(max(9,57),80) = 80.
                            alreadyCancelledSetting.EndNumber = Math.Max(Math.Max(startNumber - 1, alreadyCancelledSetting.EndNumber), maxEndNumber);
                            // The digit width comes from the typed string, so "0001" gives width 4
                            // and start 1.
                            alreadyCancelledSetting.SuffixSize = newSetting.StartNumber.Length;
                            UpdateAuditFields(alreadyCancelledSetting, _systemUser.UserId);
                        }
                        else
                        {
                            // Check เฉพาะแถว active เดิม
                            if (activeSetting != null)
                            {
                                // ถ้า Prefix หรือ RunningType เปลี่ยน -> ตั้งเลขใหม่
                                if (activeSetting.Prefix != newSetting.Prefix || activeSetting.RunningType != payload.RunningType)
                                {
                                    // A changed prefix or running type starts a separate numbering
                                    // row. The old row keeps its history and stays deactivated.
                                    newRunningNumberSettings.Add(CreateNewRunningNumberSettingModel(newSetting, payload.RunningType, startNumber, companyCode, true, _systemUser.UserId));
                                    continue;
                                }
                            }

                            if (activeSetting != null)
                            {
                                var maxEndNumber = runningNumberSettings
                                    .Where(s => s.DocumentCode == documentCode && s.Prefix == newSetting.Prefix)
                                    .Max(s => (int?)s.EndNumber) ?? 0;

                                activeSetting.StartNumber = startNumber;
                                // Same floor as the reactivated row, but maxEndNumber here spans every
                                // row with this document code and prefix whatever its running
                                // type, so a number used under another type is not handed out
                                // again.
                                activeSetting.EndNumber = Math.Max(Math.Max(startNumber - 1, activeSetting.EndNumber), maxEndNumber);
                                activeSetting.SuffixSize = newSetting.StartNumber.Length;
                                // Restores the flag that the deactivation loop cleared on this
                                // same row.
                                activeSetting.IsActive = true;
                                UpdateAuditFields(activeSetting, _systemUser.UserId);
                            }
                            else
                            {
                                // ไม่มี active เดิม → สร้างใหม่
                                newRunningNumberSettings.Add(CreateNewRunningNumberSettingModel(newSetting, payload.RunningType, startNumber, companyCode, true, _systemUser.UserId));
                            }
                        }
                    }
                }

                // Saves every row loaded for the company, including those deactivated above,
                // before the new rows are inserted.
                await _runningNumberSettingRepository.UpdateRangeAsync(runningNumberSettings);
                if (newRunningNumberSettings.Count > 0)
                {
                    await _runningNumberSettingRepository.AddRangeAsync(newRunningNumberSettings);
                }
            }

            // Reread after saving so the event and the response reflect the stored state.
            var currentSettings = await _runningNumberSettingRepository.GetByCompanyCode(companyCode);
            // Duplicate document codes in the request collapse into one entry.
            var documentCodesInRequest = payload.Configs.Select(c => c.DocumentCode).ToHashSet();

            // Only active rows for the requested documents go into the event. Documents that were
            // deactivated because they were missing from the payload are not reported.
            var eventItems = currentSettings
                .Where(s => documentCodesInRequest.Contains(s.DocumentCode) && s.IsActive)
                .Select(s => new RunningNumberSettingsChangedEvent.Item
                {
                    DocumentCode = s.DocumentCode,
                    Prefix = s.Prefix,
                    RunningType = s.RunningType,
                    StartNumber = s.StartNumber,
                    EndNumber = s.EndNumber,
                    SuffixSize = s.SuffixSize
                })
                .ToList();

            if (eventItems.Count > 0)
            {
                ExceptionlessClient.Default.CreateLog("RunningNumberSettingService", $"[DEBUG] Publishing RunningNumberSettingsChangedEvent for company {companyCode} with {eventItems.Count} items")
                    .AddObject(eventItems.Select(i => new { i.DocumentCode, i.Prefix, i.RunningType }), "eventItems")
                    .Submit();

                // Published only after both saves have finished.
                await _eventBus.PublishAsync(new RunningNumberSettingsChangedEvent(companyCode, eventItems));

                ExceptionlessClient.Default.CreateLog("RunningNumberSettingService", $"[DEBUG] Successfully published RunningNumberSettingsChangedEvent for company {companyCode}")
                    .Submit();
            }
            else
            {
                // Log when no events to publish
                ExceptionlessClient.Default.CreateLog("RunningNumberSettingService", $"[DEBUG] No event items to publish for company {companyCode} - eventItems.Count = 0")
                    .Submit();
            }

            // Returns every active row of the company, not only the rows for documents in this
            // request.
            return new ResponseMessage(currentSettings.Where(s=>s.IsActive==true).ToList());
        }

        /// <summary>
        /// Builds a row with nothing issued yet: EndNumber sits one below StartNumber. For example,
        /// "0050" gives start 50, end 49 and width 4.
        /// </summary>
        private static RunningNumberSetting CreateNewRunningNumberSettingModel(
            NumberConfig config, int runningType, int startNumber, string companyCode, bool isActive, string userId) => new()
            {
                CompanyCode = companyCode,
                DocumentCode = config.DocumentCode,
                RunningType = runningType,
                Prefix = config.Prefix,
                StartNumber = startNumber,
                EndNumber = startNumber-1,
                SuffixSize = config.StartNumber.Length,
                CreatedByUser = userId,
                DateCreated = DateTime.UtcNow,
                IsActive = isActive
            };

        /// <summary>
        /// Stamps the update time in UTC and the acting user. Creation fields are left as they are.
        /// </summary>
        private static void UpdateAuditFields(RunningNumberSetting setting, string userId)
        {
            setting.DateUpdated = DateTime.UtcNow;
            setting.UpdatedByUser = userId;
        }

        /// <summary>
        /// Returns an INVALID error for a company outside the caller's tenant, and NOT_FOUND with
        /// an empty message when the company has no rows. Otherwise it returns one setting per
        /// known document, shaped like the create request.
        /// </summary>
        public async Task<ResponseMessage> GetRunningNumberSettings(string companyCode)
        {
            if (!await CompanyCodeValidation(companyCode))
            {
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.INVALID, "Company is invalid."));
            }

            var runningNumberSettings = await _runningNumberSettingRepository.GetByCompanyCode(companyCode);

            if (runningNumberSettings.Count == 0)
            {
                // No settings found
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.NOT_FOUND, ""));
            }

            // Get documents
            var documents = _documentRepository.GetDocuments();

            // Create a lookup of valid document codes
            var validDocumentCodes = documents
                .Select(d => d.DocumentCode)
                .ToHashSet();

            // Filter running number settings to only include valid document codes
            // and remove duplicates by keeping the most recent/active one
            var filteredSettings = runningNumberSettings
                .Where(s => validDocumentCodes.Contains(s.DocumentCode))
                .GroupBy(s => s.DocumentCode)
                .Select(group =>
                    group
                        .OrderByDescending(order => order.IsActive) // Prefer active settings
                        .ThenByDescending(order => order.DateUpdated ?? order.DateCreated) // Then most recent
                        .FirstOrDefault()
                )
                .ToList();

            // RunningType is taken from the first chosen row, or 0 if none. IsActive is true only
            // when every chosen row is active, which also holds for an empty list. Numbers are
            // padded to SuffixSize, so start 7 with width 4 shows "0007". LastNumber is null while
            // EndNumber is below StartNumber, meaning nothing has been issued.
            return new ResponseMessage(
            new RunningNumberSettingRequestModel
            {
                CompanyCode = companyCode,
                RunningType = filteredSettings.FirstOrDefault()?.RunningType ?? 0,
                IsActive = filteredSettings.All(a => a.IsActive),
                Configs = filteredSettings.Select(s => new NumberConfig
                {
                    DocumentCode = s.DocumentCode,
                    Prefix = s.Prefix,
                    StartNumber = s.StartNumber.ToString().PadLeft(s.SuffixSize, '0'),
                    LastNumber = (s.EndNumber >= s.StartNumber)
                        ? s.EndNumber.ToString().PadLeft(s.SuffixSize, '0')
                        : null
                }).ToList()
            });
        }

        /// <summary>
        /// A blank prefix or document code counts as not in use. A company that fails validation
        /// counts as in use. Prefix and document code are trimmed before the repository lookup, but
        /// the company code is passed as given.
        /// </summary>
        public async Task<bool> IsPrefixInUseAsync(string prefix, string documentCode, string companyCode)
        {
             if (string.IsNullOrWhiteSpace(prefix) || string.IsNullOrWhiteSpace(documentCode))
                return false;
            
            if (!await CompanyCodeValidation(companyCode))
            {
                return true;
            }

            prefix = prefix.Trim();
            documentCode = documentCode.Trim();

            // ส่งต่อ companyCode, prefix, documentCode ให้ repository
            var isPrefixDuplicate = await _runningNumberSettingRepository
                .IsPrefixInUseAsync(companyCode, prefix, documentCode);

            return isPrefixDuplicate;
        }

        /// <summary>
        /// Falls back to 1 when the text is not a valid int, for example for null or "abc". Leading
        /// zeros parse normally, so "0010" gives 10.
        /// </summary>
        private static int ParseStartNumber(string startNumber)
            => int.TryParse(startNumber, out int result) ? result : 1;
    }
}
