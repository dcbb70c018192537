/*
 * Reads and writes PDF templates and the per-document template choices of the current user's
 * company, and maps stored rows to view models keyed by formatted ids such as "ET003". A template
 * is found by the DisplayTemplateId kept on its content rows, not by its own key:
 * GetFormattedTemplateId turns that number into "ET" plus at least three digits, and the update
 * paths parse such strings back. Every public method except the list call checks authentication,
 * then calls LoadUser before reading CompanyCode or UserId. "ET001" is also served as a built-in
 * template that is never stored. Settings rows link a document code to a template number per
 * company profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using Exceptionless;

namespace valdaRia.Core.Application.Services
{
    #region Services

    /// <summary>
    /// Each public method catches every exception, submits it to Exceptionless tagged with its own
    /// name, and returns an empty list, null or a failure response. Callers therefore get the same
    /// null for "not found", "not allowed" and "failed".
    /// </summary>
    public class PdfTemplateService : IPdfTemplateService
    {
        #region Constants

        /// <summary>
        /// Id of the built-in template. It is returned without any lookup, may not be updated, and
        /// fills every unset slot of the settings response.
        /// </summary>
        private const string DefaultTemplateId = "ET001";
        /// <summary>
        /// Document codes stored in PdfTemplateSetting.DocumentCode; the get and update settings
        /// methods each map these ten codes to the matching response and request property.
        /// </summary>
        private const string InvoiceDocumentCode = "380";
        private const string DebitNoteDocumentCode = "80";
        private const string CreditNoteDocumentCode = "81";
        private const string ReceiptDocumentCode = "T01";
        private const string TaxInvoiceDocumentCode = "388";
        private const string InvoiceTaxInvoiceDocumentCode = "T02";
        private const string ReceiptTaxInvoiceDocumentCode = "T03";
        private const string DeliveryOrderTaxInvoiceDocumentCode = "T04";
        private const string AbbreviatedTaxInvoiceDocumentCode = "T05";
        private const string ReceiptAbbreviatedTaxInvoiceDocumentCode = "T06";

        #endregion

        #region Fields

        /// <summary>
        /// Repositories hold pending changes until SaveChangesAsync, so Add and Update calls below
        /// take effect only at the save that follows them.
        /// </summary>
        private readonly IPdfTemplateRepository _pdfTemplateRepository;
        private readonly IPdfTemplateSettingRepository _pdfTemplateSettingRepository;
        private readonly ISystemUser _systemUser;

        #endregion

        #region Constructor

        public PdfTemplateService(
            IPdfTemplateRepository pdfTemplateRepository,
            IPdfTemplateSettingRepository pdfTemplateSettingRepository,
            ISystemUser systemUser)
        {
            _pdfTemplateRepository = pdfTemplateRepository;
            _pdfTemplateSettingRepository = pdfTemplateSettingRepository;
            _systemUser = systemUser;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Lists the company's templates and guarantees an "ET001" entry is present. On any
        /// exception the list comes back empty, without the default entry.
        /// </summary>
        public async Task<List<PdfTemplateListViewModel>> GetAllPdfTemplatesAsync()
        {
            try
            {
                // LoadUser must run first; CompanyCode is read from the loaded user just after.
                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;

                var templates = await _pdfTemplateRepository.GetByCompanyCodeAsync(companyCode);
                List<PdfTemplateListViewModel> resultTemplates = new List<PdfTemplateListViewModel>();

                // The null-conditional yields null for a null list, and null > 0 is false, so a
                // null result is treated like an empty one.
                if (templates?.Count > 0)
                {
                    resultTemplates.AddRange(MapToListViewModels(templates));
                }

                // Always check if default template exists
                var hasDefault = resultTemplates.Any(t => t.TemplateId == DefaultTemplateId);
                // A stored template whose contents have no positive DisplayTemplateId maps to
                // "ET001" as well, so it counts as the default here and no built-in entry is
                // inserted; otherwise the built-in one goes first, at index 0.
                if (!hasDefault)
                {
                    // Create default templates programmatically
                    resultTemplates.Insert(0, CreateDefaultListTemplate());
                }

                return resultTemplates;
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so an empty list can also mean the lookup failed.
                ex.ToExceptionless()
                    .AddTags("PdfTemplate", nameof(GetAllPdfTemplatesAsync), "Error")
                    .Submit();

                return new List<PdfTemplateListViewModel>();
            }
        }

        /// <summary>
        /// Maps each stored template through MapToListViewModel, keeping the repository's order.
        /// </summary>
        private List<PdfTemplateListViewModel> MapToListViewModels(List<PdfTemplate> templates)
        {
            return templates.Select(MapToListViewModel).ToList();
        }

        private List<CustomPdfTemplateViewModel> MapToViewModels(List<PdfTemplate> templates)
        {
            return templates.Select(MapToViewModel).ToList();
        }

        /// <summary>
        /// Resolves one template by a formatted id, a plain number or a database key. Which forms
        /// are accepted depends on whether the user is signed in and has a company code.
        /// </summary>
        public async Task<CustomPdfTemplateViewModel?> GetPdfTemplateByIdAsync(string templateId)
        {
            try
            {
                // Handle default templates
                if (templateId == DefaultTemplateId)
                {
                    // Checked before authentication, so "ET001" always yields the built-in
                    // template, even when a stored template also formats to "ET001".
                    return CreateDefaultTemplate();
                }

                // Without a signed-in user only a numeric database key is tried, and the lookup is
                // not limited to any company; "ET005" or any non-number gives null.
                if (!_systemUser.IsAuthenticated())
                {
                    // Public access - try by database ID first
                    if (int.TryParse(templateId, out var publicId))
                    {
                        var publicTemplate = await _pdfTemplateRepository.GetByIdAsync(publicId);
                        if (publicTemplate != null)
                        {
                            return MapToViewModel(publicTemplate);
                        }
                    }
                    return null;
                }

                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;
                // Same key-only lookup as the unauthenticated branch, for a signed-in user whose
                // company code is empty.
                if (string.IsNullOrEmpty(companyCode))
                {
                    // Try by database ID if no company code
                    if (int.TryParse(templateId, out var dbId))
                    {
                        var template = await _pdfTemplateRepository.GetByIdAsync(dbId);
                        if (template != null)
                        {
                            return MapToViewModel(template);
                        }
                    }
                    return null;
                }

                // The predicate runs per template in list order and the first template that
                // matches any test wins. For "3": a template with key 3 matches the second test,
                // and one with display id 3 matches the third, because 3 is reformatted to
                // "ET003". For "ET003" only the first test can match.
                var templates = await _pdfTemplateRepository.GetByCompanyCodeAsync(companyCode);
                // Handle both "ET001" and "1" formats, and also handle database IDs for backward compatibility
                var matchingTemplate = templates?.FirstOrDefault(t =>
                    GetFormattedTemplateId(t) == templateId ||
                    t.PdfTemplateId.ToString() == templateId // Also try database ID for backward compatibility
                        || int.TryParse(templateId, out var parsedId) && GetFormattedTemplateId(t) == $"ET{parsedId:D3}");
                return matchingTemplate != null ? MapToViewModel(matchingTemplate) : null;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("PdfTemplate", nameof(GetPdfTemplateByIdAsync), "Error")
                    .Submit();

                return null;
            }
        }

        /// <summary>
        /// Built-in list entry for the default template; it has no database row.
        /// </summary>
        private PdfTemplateListViewModel CreateDefaultListTemplate()
        {
            return new PdfTemplateListViewModel
            {
                TemplateId = DefaultTemplateId,
                TemplateName = "Default",
                IsActive = true,
                IsDefault = true
            };
        }

        /// <summary>
        /// Built-in default with Thai (0) and English (1) entries whose RawContent is null, so
        /// callers must supply their own default markup.
        /// </summary>
        private CustomPdfTemplateViewModel CreateDefaultTemplate()
        {
            return new CustomPdfTemplateViewModel
            {
                TemplateId = DefaultTemplateId,
                TemplateName = "Default",
                IsActive = true,
                IsDefault = true,
                Version = 1,
                Contents = new List<PdfTemplateContentViewModel>
                {
                    new PdfTemplateContentViewModel
                    {
                        LanguageId = 0, // Thai
                        RawContent = null
                    },
                    new PdfTemplateContentViewModel
                    {
                        LanguageId = 1, // English
                        RawContent = null
                    }
                }
            };
        }

        /// <summary>
        /// Uses the first content row with a positive DisplayTemplateId, in collection order. A
        /// null collection or no such row gives "ET001".
        /// </summary>
        private string GetFormattedTemplateId(PdfTemplate template)
        {
            // Get template ID from the first content's DisplayTemplateId
            var displayTemplateId = template.PdfTemplateContents?.FirstOrDefault(c => c.DisplayTemplateId > 0)?.DisplayTemplateId;
            // D3 pads to at least three digits: 7 gives "ET007" and 1234 gives "ET1234".
            return displayTemplateId != null ? $"ET{displayTemplateId:D3}" : DefaultTemplateId;
        }

        /// <summary>
        /// Case-insensitive: "TH" and "th" give 0 and "EN" gives 1. Null and any other code fall
        /// back to 0, so an unknown language reads back as Thai.
        /// </summary>
        private int GetLanguageIdFromCode(string languageCode)
        {
            return languageCode?.ToLower() switch
            {
                "th" => 0, // Thai
                "en" => 1, // English
                _ => 0 // Default to Thai
            };
        }

        /// <summary>
        /// Picks the display id the same way as GetFormattedTemplateId, then returns only the
        /// content rows of that id's highest version.
        /// </summary>
        private CustomPdfTemplateViewModel MapToViewModel(PdfTemplate template)
        {
            // A null input gives null even though the return type is not marked nullable.
            if (template == null)
                return null;

            var templateId = GetFormattedTemplateId(template);

            // Get contents from the latest version
            var displayTemplateId = template.PdfTemplateContents?.FirstOrDefault(c => c.DisplayTemplateId > 0)?.DisplayTemplateId;
            // Example: rows (id 4, v1 th), (4, v1 en), (4, v2 th), (4, v2 en) give latestVersion
            // 2. With no positive display id, no row equals null, Max over an empty int? sequence
            // returns null, and the version falls back to 1.
            var latestVersion = template.PdfTemplateContents?.Where(c => c.DisplayTemplateId == displayTemplateId)
                .Max(c => (int?)c.Version) ?? 1;
            // Filters on both display id and version, so older versions are left out; in the
            // example above only the two v2 rows are kept.
            var contents = template.PdfTemplateContents?.Where(c =>
                c.DisplayTemplateId == displayTemplateId && c.Version == latestVersion).ToList()
                ?? new List<PdfTemplateContent>();

            return new CustomPdfTemplateViewModel
            {
                TemplateId = templateId,
                TemplateName = template.TemplateName,
                IsActive = template.IsActive,
                IsDefault = templateId == DefaultTemplateId,
                Version = latestVersion,
                Contents = contents.Select(c => new PdfTemplateContentViewModel
                {
                    LanguageId = GetLanguageIdFromCode(c.LanguageCode),
                    RawContent = c.RawContent
                }).ToList()
            };
        }

        /// <summary>
        /// Same id and default rules as MapToViewModel, but without reading contents or versions.
        /// </summary>
        private PdfTemplateListViewModel MapToListViewModel(PdfTemplate template)
        {
            if (template == null)
                return null;

            var templateId = GetFormattedTemplateId(template);

            return new PdfTemplateListViewModel
            {
                TemplateId = templateId,
                TemplateName = template.TemplateName,
                IsActive = template.IsActive,
                IsDefault = templateId == DefaultTemplateId
            };
        }

        /// <summary>
        /// Creates a template and its first version of contents under a new display id for the
        /// user's company. Returns null when the user is not authenticated, the user context is
        /// incomplete, there are no contents, or an error occurs.
        /// </summary>
        public async Task<CustomPdfTemplateViewModel?> CreatePdfTemplateAsync(CreatePdfTemplateViewModel createModel)
        {
            try
            {
                if (!_systemUser.IsAuthenticated())
                {
                    return null;
                }

                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;
                var userId = _systemUser.UserId;

                // Both values are stamped on the new rows, and the company code scopes the display
                // id.
                if (string.IsNullOrEmpty(companyCode) || string.IsNullOrEmpty(userId))
                {
                    return null;
                }

                // The display id lives only in the contents, so a template without contents could not be found again
                if (createModel.Contents?.Any() != true)
                {
                    return null;
                }

                // Get next display template id for this company
                var nextDisplayTemplateId = await GetNextDisplayTemplateIdAsync(companyCode);

                // IsDefault is stored as false, but view models derive IsDefault from the
                // formatted id instead.
                var template = new PdfTemplate
                {
                    CompanyCode = companyCode,
                    TemplateName = createModel.TemplateName,
                    IsActive = createModel.IsActive,
                    IsDefault = false,
                    DateCreated = DateTime.UtcNow,
                    CreatedByUserId = userId
                };

                _pdfTemplateRepository.Add(template);
                // Saved before the contents are built so that PdfTemplateId, read below for each
                // content row, holds the key assigned on insert.
                await _pdfTemplateRepository.SaveChangesAsync();

                // Add contents for each language
                foreach (var contentModel in createModel.Contents)
                {
                    // Every language row gets the same display id and version 1. A LanguageId
                    // other than 0 or 1 is stored as "th".
                    var content = new PdfTemplateContent
                    {
                        PdfTemplateId = template.PdfTemplateId,
                        DisplayTemplateId = nextDisplayTemplateId,
                        LanguageCode = GetLanguageCodeFromId(contentModel.LanguageId),
                        RawContent = contentModel.RawContent,
                        Version = 1,
                        IsActive = true,
                        DateCreated = DateTime.UtcNow,
                        CreatedByUserId = userId
                    };

                    // Add to template's collection - EF Core will handle the insert
                    template.PdfTemplateContents.Add(content);
                }

                // Second save, which writes the content rows added to the collection.
                await _pdfTemplateRepository.SaveChangesAsync();

                // Maps from the in-memory template, so the result shows the contents just added
                // with version 1.
                return MapToViewModel(template);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("PdfTemplate", nameof(CreatePdfTemplateAsync), "Error")
                    .Submit();

                return null;
            }
        }

        /// <summary>
        /// Next display id is one more than the highest positive DisplayTemplateId across the
        /// company's contents. Example: ids 3 and 5 give 6.
        /// </summary>
        private async Task<int> GetNextDisplayTemplateIdAsync(string companyCode)
        {
            var templates = await _pdfTemplateRepository.GetByCompanyCodeAsync(companyCode);
            if (templates?.Count > 0)
            {
                // DefaultIfEmpty(1) covers templates that have no positive ids, so that case
                // yields 1 + 1 = 2, matching the no-template branch below.
                var maxId = templates.SelectMany(t => t.PdfTemplateContents ?? new List<PdfTemplateContent>())
                    .Where(c => c.DisplayTemplateId > 0)
                    .Select(c => c.DisplayTemplateId)
                    .DefaultIfEmpty(1)
                    .Max();
                return maxId + 1;
            }
            // No stored templates at all; the first display id is therefore 2.
            return 2; // Start from 2 to avoid conflict with default (1)
        }

        /// <summary>
        /// Inverse of GetLanguageIdFromCode for 0 and 1; any other id becomes "th", so an id of 2
        /// reads back as 0.
        /// </summary>
        private string GetLanguageCodeFromId(int languageId)
        {
            return languageId switch
            {
                0 => "th", // Thai
                1 => "en", // English
                _ => "th" // Default to Thai
            };
        }

        /// <summary>
        /// Writes new name, active flag and, when given, a fresh version of contents for the
        /// template holding the given display id. Returns null for "ET001", an unparsable id, a
        /// template not found, an incomplete user or any error.
        /// </summary>
        public async Task<UpdatePdfTemplateResponseViewModel?> UpdatePdfTemplateAsync(string templateId, UpdatePdfTemplateViewModel updateModel)
        {
            try
            {
                if (!_systemUser.IsAuthenticated())
                {
                    return null;
                }

                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;
                var userId = _systemUser.UserId;

                if (string.IsNullOrEmpty(companyCode) || string.IsNullOrEmpty(userId))
                {
                    return null;
                }

                // Cannot modify default templates
                if (templateId == DefaultTemplateId)
                {
                    return null; // Cannot modify default templates
                }

                // Extract displayTemplateId from formatted ID (e.g., "ET003" -> 3)
                int displayTemplateId;
                // "ET003" parses as 3 and "7" as 7. "ET" alone is too short for this branch and
                // fails the plain parse below; "ETX" fails here.
                if (templateId.StartsWith("ET") && templateId.Length >= 3)
                {
                    if (!int.TryParse(templateId.Substring(2), out displayTemplateId))
                        return null;
                }
                else
                {
                    // Fallback: try parsing as is
                    if (!int.TryParse(templateId, out displayTemplateId))
                        return null;
                }

                var templates = await _pdfTemplateRepository.GetByCompanyCodeAsync(companyCode);
                // Scoped to the company: the template is the first one with any content row
                // carrying that display id.
                var existingTemplate = templates?.FirstOrDefault(t =>
                    t.PdfTemplateContents?.Any(c => c.DisplayTemplateId == displayTemplateId) == true);

                if (existingTemplate == null)
                {
                    return null; // Template not found
                }

                // Update template
                existingTemplate.TemplateName = updateModel.TemplateName;
                existingTemplate.IsActive = updateModel.IsActive;
                existingTemplate.DateModified = DateTime.UtcNow;
                existingTemplate.ModifiedByUserId = userId;

                // Marks the template changed; nothing is written until the save further down.
                _pdfTemplateRepository.Update(existingTemplate);

                // Get the max version for this displayTemplateId
                var maxVersion = existingTemplate.PdfTemplateContents
                    .Where(c => c.DisplayTemplateId == displayTemplateId)
                    .Max(c => c.Version);

                // The maximum is read before the collection is cleared below, since afterwards no
                // row would remain to take it from. Example: the highest stored version is 2, so
                // new rows get 3.
                var newVersion = maxVersion + 1;

                // Remove old content versions (keep only new version) when new contents are sent
                if (updateModel.Contents?.Any() == true)
                    existingTemplate.PdfTemplateContents.Clear();

                // Add new full template content (not parts) - create new version
                foreach (var contentModel in updateModel.Contents)
                {
                    // Every language row of this update shares newVersion, so MapToViewModel later
                    // returns them together as the latest set.
                    var content = new PdfTemplateContent
                    {
                        PdfTemplateId = existingTemplate.PdfTemplateId,
                        DisplayTemplateId = displayTemplateId,
                        LanguageCode = GetLanguageCodeFromId(contentModel.LanguageId),
                        RawContent = contentModel.RawContent,
                        Version = newVersion,
                        IsActive = true,
                        DateCreated = DateTime.UtcNow,
                        CreatedByUserId = userId
                    };
                    existingTemplate.PdfTemplateContents.Add(content);
                }

                // One save writes the template fields and the new content rows together.
                await _pdfTemplateRepository.SaveChangesAsync();

                // Return response with template information
                return new UpdatePdfTemplateResponseViewModel
                {
                    TemplateId = $"ET{displayTemplateId:D3}",
                    TemplateName = existingTemplate.TemplateName,
                    IsActive = existingTemplate.IsActive,
                    IsDefault = false, // Updated templates are not default
                    Version = newVersion
                };
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("PdfTemplate", nameof(UpdatePdfTemplateAsync), "Error")
                    .Submit();

                return null;
            }
        }

        /// <summary>
        /// Returns the template chosen for each of the ten document types of a company profile,
        /// with "ET001" for any type that has no setting.
        /// </summary>
        public async Task<PdfTemplateSettingsResponseViewModel?> GetPdfTemplateSettingsAsync(string companyProfileId)
        {
            try
            {
                if (!_systemUser.IsAuthenticated())
                {
                    return null;
                }

                // Validate companyProfileId is required
                if (string.IsNullOrWhiteSpace(companyProfileId))
                {
                    return null;
                }

                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;

                if (string.IsNullOrEmpty(companyCode))
                {
                    return null;
                }

                // The query uses only companyProfileId; companyCode is checked above but does not
                // narrow it.
                var settings = await _pdfTemplateSettingRepository.GetByCompanyProfileIdAsync(companyProfileId);

                var response = new PdfTemplateSettingsResponseViewModel();

                if (settings != null && settings.Any())
                {
                    foreach (var setting in settings)
                    {
                        // TemplateId is formatted like display ids: 12 gives "ET012".
                        var pdfTemplateId = $"ET{setting.TemplateId:D3}";
                        // Settings with other document codes are ignored. If two rows share a
                        // code, the later one in the list wins.
                        if (setting.DocumentCode == InvoiceDocumentCode)
                        {
                            response.Invoice = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == DebitNoteDocumentCode)
                        {
                            response.DebitNote = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == CreditNoteDocumentCode)
                        {
                            response.CreditNote = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == ReceiptDocumentCode)
                        {
                            response.Receipt = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == TaxInvoiceDocumentCode)
                        {
                            response.TaxInvoice = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == InvoiceTaxInvoiceDocumentCode)
                        {
                            response.Invoice_TaxInvoice = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == ReceiptTaxInvoiceDocumentCode)
                        {
                            response.Receipt_TaxInvoice = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == DeliveryOrderTaxInvoiceDocumentCode)
                        {
                            response.DeliveryOrder_TaxInvoice = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == AbbreviatedTaxInvoiceDocumentCode)
                        {
                            response.AbbreviatedTaxInvoice = pdfTemplateId;
                        }
                        else if (setting.DocumentCode == ReceiptAbbreviatedTaxInvoiceDocumentCode)
                        {
                            response.Receipt_AbbreviatedTaxInvoice = pdfTemplateId;
                        }
                    }
                }

                // If no settings exist, default all to ET001
                response.Invoice ??= DefaultTemplateId;
                // The ??= lines fill every slot still null after the loop, so when there are no
                // settings all ten read "ET001".
                response.DebitNote ??= DefaultTemplateId;
                response.CreditNote ??= DefaultTemplateId;
                response.Receipt ??= DefaultTemplateId;
                response.TaxInvoice ??= DefaultTemplateId;
                response.Invoice_TaxInvoice ??= DefaultTemplateId;
                response.Receipt_TaxInvoice ??= DefaultTemplateId;
                response.DeliveryOrder_TaxInvoice ??= DefaultTemplateId;
                response.AbbreviatedTaxInvoice ??= DefaultTemplateId;
                response.Receipt_AbbreviatedTaxInvoice ??= DefaultTemplateId;

                return response;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("PdfTemplate", nameof(GetPdfTemplateSettingsAsync), "Error")
                    .Submit();

                return null;
            }
        }

        /// <summary>
        /// Upserts one setting per non-blank request property and saves them in one call. Every
        /// outcome, including exceptions, returns a response with Success and Message.
        /// </summary>
        public async Task<PdfTemplateSettingsUpdateResponseViewModel?> UpdatePdfTemplateSettingsAsync(
            string companyProfileId,
            PdfTemplateSettingsRequestViewModel? request)
        {
            try
            {
                if (!_systemUser.IsAuthenticated())
                {
                    return new PdfTemplateSettingsUpdateResponseViewModel
                    {
                        Success = false,
                        Message = "Unauthorized"
                    };
                }

                // Validate companyProfileId is required
                if (string.IsNullOrWhiteSpace(companyProfileId))
                {
                    return new PdfTemplateSettingsUpdateResponseViewModel
                    {
                        Success = false,
                        Message = "Company profile ID is required"
                    };
                }

                // Validate request is not null
                if (request == null)
                {
                    return new PdfTemplateSettingsUpdateResponseViewModel
                    {
                        Success = false,
                        Message = "Request body is required"
                    };
                }

                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;
                var userId = _systemUser.UserId;

                if (string.IsNullOrEmpty(companyCode) || string.IsNullOrEmpty(userId))
                {
                    return new PdfTemplateSettingsUpdateResponseViewModel
                    {
                        Success = false,
                        Message = "Invalid user context"
                    };
                }

                // Pairs each document code with its requested template id; null or blank values
                // are skipped in the loop.
                var documentTypeMappings = new Dictionary<string, string>
                {
                    { InvoiceDocumentCode, request.Invoice },
                    { DebitNoteDocumentCode, request.DebitNote },
                    { CreditNoteDocumentCode, request.CreditNote },
                    { ReceiptDocumentCode, request.Receipt },
                    { TaxInvoiceDocumentCode, request.TaxInvoice },
                    { InvoiceTaxInvoiceDocumentCode, request.Invoice_TaxInvoice },
                    { ReceiptTaxInvoiceDocumentCode, request.Receipt_TaxInvoice },
                    { DeliveryOrderTaxInvoiceDocumentCode, request.DeliveryOrder_TaxInvoice },
                    { AbbreviatedTaxInvoiceDocumentCode, request.AbbreviatedTaxInvoice },
                    { ReceiptAbbreviatedTaxInvoiceDocumentCode, request.Receipt_AbbreviatedTaxInvoice }
                };

                int updatedCount = 0;

                foreach (var mapping in documentTypeMappings)
                {
                    var documentCode = mapping.Key;
                    var pdfTemplateId = mapping.Value;

                    // A blank entry leaves that document type's setting unchanged.
                    if (string.IsNullOrWhiteSpace(pdfTemplateId))
                        continue;

                    // Parse "ET001" -> 1
                    int parsedTemplateId;
                    // "ET005" and "5" both store 5, and "ET001" stores 1, which reads back as
                    // "ET001". "ETabc" is skipped. The number is stored as parsed; no template
                    // lookup happens here.
                    if (pdfTemplateId.StartsWith("ET") && pdfTemplateId.Length >= 3)
                    {
                        if (!int.TryParse(pdfTemplateId.Substring(2), out parsedTemplateId))
                            continue;
                    }
                    else if (!int.TryParse(pdfTemplateId, out parsedTemplateId))
                    {
                        // Skip invalid formats
                        continue;
                    }

                    // Check if setting already exists for this document code
                    var existingSetting = await _pdfTemplateSettingRepository
                        .GetByCompanyProfileIdAndDocumentCodeAsync(companyProfileId, documentCode);

                    // One repository query runs per document code. A found row is modified in
                    // place and a missing one is added; both wait for the save below.
                    if (existingSetting != null)
                    {
                        // Update existing setting
                        existingSetting.TemplateId = parsedTemplateId;
                        existingSetting.DateModified = DateTime.UtcNow;
                        existingSetting.ModifiedByUserId = userId;
                        _pdfTemplateSettingRepository.Update(existingSetting);
                        updatedCount++;
                    }
                    else
                    {
                        // Create new setting
                        var newSetting = new PdfTemplateSetting
                        {
                            CompanyProfileId = companyProfileId,
                            CompanyCode = companyCode,
                            DocumentCode = documentCode,
                            TemplateId = parsedTemplateId,
                            DateCreated = DateTime.UtcNow,
                            CreatedByUserId = userId
                        };
                        _pdfTemplateSettingRepository.Add(newSetting);
                        updatedCount++;
                    }
                }

                // Nothing was parsed, so nothing is saved and a failure is returned.
                if (updatedCount == 0)
                {
                    return new PdfTemplateSettingsUpdateResponseViewModel
                    {
                        Success = false,
                        Message = "No valid template mappings found to update"
                    };
                }

                // Single save for all additions and updates queued in the loop.
                await _pdfTemplateSettingRepository.SaveChangesAsync();

                return new PdfTemplateSettingsUpdateResponseViewModel
                {
                    Success = true,
                    Message = "Settings updated successfully"
                };
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("PdfTemplate", nameof(UpdatePdfTemplateSettingsAsync), "Error")
                    .Submit();

                // Any exception, including one from the save, leads here.
                return new PdfTemplateSettingsUpdateResponseViewModel
                {
                    Success = false,
                    Message = "Failed to update settings"
                };
            }
        }

        #endregion
    }

    #endregion
}
