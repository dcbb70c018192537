/*
 * Manages a company's email templates and the choice of template for each document type, acting
 * for the signed-in user's company, which ISystemUser exposes after LoadUser is awaited. A
 * template is an EmailTemplate row whose contents carry a display number, shown to callers as "ET"
 * plus at least three digits; ET001 is a built-in template built from MJML files on disk whenever
 * no stored row has that number. Creating a template hands out the next display number, updating
 * appends a new version of contents and deactivates the old ones, and detail reads fill a missing
 * TH or EN content from the same files. Settings map document codes to template numbers per
 * company profile and fall back to ET001 for any code that has no row. Most methods catch
 * exceptions, submit them to Exceptionless and return null or an empty result, while the count
 * lookup rethrows.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using Exceptionless;
namespace valdaRia.Core.Application.Services
{
    /// <summary>
    /// Service สำหรับจัดการ Email Template
    /// </summary>
    public class EmailTemplateService : IEmailTemplateService
    {
        /// <summary>
        /// Display id of the built-in template; parsing turns it into number 1, which the detail
        /// lookup and the settings validation both treat as existing even without a stored row.
        /// </summary>
        private const string DefaultTemplateId = "ET001";
        
        // Document Code mappings
        private const string InvoiceDocumentCode = "380";
        /// <summary>
        /// Each document code here and around it is the DocumentCode key of one
        /// EmailTemplateSetting row per company profile, and is paired with exactly one property of
        /// the settings view models when reading and when writing.
        /// </summary>
        private const string DebitNoteDocumentCode = "80";
        private const string CreditNoteDocumentCode = "81";
        private const string ReceiptDocumentCode = "T01";
        private const string TaxInvoiceDocumentCode = "388";
        private const string InvoiceTaxInvoiceDocumentCode = "T02";
        private const string ReceiptTaxInvoiceDocumentCode = "T03";
        private const string DeliveryOrderTaxInvoiceDocumentCode = "T04";
        private const string AbbreviatedTaxInvoiceDocumentCode = "T05";
        private const string ReceiptAbbreviatedTaxInvoiceDocumentCode = "T06";

        private readonly IEmailTemplateRepository _emailTemplateRepository;
        private readonly IEmailTemplateSettingRepository _emailTemplateSettingRepository;
        /// <summary>
        /// CompanyCode and UserId are only read after LoadUser has been awaited in the same call;
        /// every public method that uses them follows that order.
        /// </summary>
        private readonly ISystemUser _systemUser;
        private readonly ICompanyRepository _companyRepository;

        public EmailTemplateService(
            IEmailTemplateRepository emailTemplateRepository,
            IEmailTemplateSettingRepository emailTemplateSettingRepository,
            ISystemUser systemUser,
            ICompanyRepository companyRepository)
        {
            _emailTemplateRepository = emailTemplateRepository;
            _emailTemplateSettingRepository = emailTemplateSettingRepository;
            _systemUser = systemUser;
            _companyRepository = companyRepository;
        }
        /// <summary>
        /// Lists the current company's templates with ET001 first when no stored template maps to
        /// it; an unauthenticated user, a missing company code or any exception all give an empty
        /// list rather than an error.
        /// </summary>
        public async Task<List<CustomEmailTemplateViewModel>> GetAllEmailTemplatesAsync()
        {
            try
            {
                // ถ้าไม่พบ user login ให้ return empty
                if (!_systemUser.IsAuthenticated())
                {
                    return new List<CustomEmailTemplateViewModel>();
                }

                // LoadUser fills CompanyCode, so it must run before the check below or the code
                // would be read before it is set.
                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;
                if (string.IsNullOrEmpty(companyCode))
                {
                    return new List<CustomEmailTemplateViewModel>();
                }

                // A null or empty result is allowed here; the default entry is still added below,
                // so the list is never empty on this path.
                var templates = await _emailTemplateRepository.GetByCompanyCodeAsync(companyCode);
                var viewModels = new List<CustomEmailTemplateViewModel>();

                if (templates != null && templates.Count > 0)
                {
                    viewModels.AddRange(MapToViewModels(templates));
                }

                // MapToViewModel also yields ET001 for a template with no positive display id, so
                // in that case the stored template takes the default's place and no synthetic
                // entry is added.
                if (!viewModels.Any(t => t.TemplateId == DefaultTemplateId))
                {
                    viewModels.Insert(0, new CustomEmailTemplateViewModel
                    {
                        TemplateId = DefaultTemplateId,
                        TemplateName = "Default",
                        IsActive = true,
                        IsDefault = true
                    });
                }

                return viewModels;
            }
            catch (Exception ex)
            {
                // Errors are reported with tags naming this method and then swallowed, so callers
                // cannot tell a failure from a company with no templates.
                ex.ToExceptionless()
                    .AddTags("EmailTemplate", "GetAllEmailTemplatesAsync", "Error")
                    .Submit();
                return new List<CustomEmailTemplateViewModel>();
            }
        }

        /// <summary>
        /// Returns one template with both language contents, or null when the company is unknown,
        /// the id cannot be parsed, nothing matches, or an exception is thrown (a null templateId
        /// ends here too).
        /// </summary>
        public async Task<EmailTemplateDetailResponseViewModel?> GetEmailTemplateDetailByTemplateIdAsync(string templateId)
        {
            try
            {
                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;
                if (string.IsNullOrEmpty(companyCode))
                {
                    return null;
                }

                int templateIdInt;
                // "ET002" parses its tail to 2 and a bare "2" also gives 2; "ETx" returns null
                // without trying the whole string, and "ET" alone is shorter than 3 so it falls to
                // the plain parse and fails.
                if (templateId.StartsWith("ET") && templateId.Length >= 3)
                {
                    if (!int.TryParse(templateId.Substring(2), out templateIdInt))
                    {
                        return null;
                    }
                }
                else if (!int.TryParse(templateId, out templateIdInt))
                {
                    return null;
                }

                // The lookup uses the numeric display id, so "ET002" and "2" reach the same stored
                // template.
                var template = await _emailTemplateRepository.GetByDisplayTemplateIdAndCompanyCodeAsync(templateIdInt, companyCode);
                if (template == null)
                {
                    // ET001 เป็น default template ที่ไม่ได้บันทึกไว้
                    if (templateIdInt == 1)
                    {
                        // Only number 1 gets a synthetic answer when nothing is stored; any other
                        // missing number returns null.
                        return new EmailTemplateDetailResponseViewModel
                        {
                            TemplateId = DefaultTemplateId,
                            TemplateName = "Default",
                            IsActive = true,
                            IsDefault = true,
                            Version = 1,
                            Contents = new List<EmailTemplateContentViewModel>
                            {
                                new EmailTemplateContentViewModel
                                {
                                    // Language id 0 is TH and 1 is EN, the same pairing
                                    // GetLanguageId uses; RawContent is null when the MJML file
                                    // cannot be found or read.
                                    LanguageId = 0,
                                    RawContent = await ReadMjmlFileAsync("emailDefaultTH.mjml")
                                },
                                new EmailTemplateContentViewModel
                                {
                                    LanguageId = 1,
                                    RawContent = await ReadMjmlFileAsync("emailDefaultEN.mjml")
                                }
                            }
                        };
                    }
                    return null;
                }

                // The parsed number is passed in so the reply echoes it in canonical form, e.g.
                // "2" comes back as "ET002".
                return await MapToDetailResponseViewModelAsync(template, templateIdInt);
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into null, the same value used for "not found".
                ex.ToExceptionless()
                    .AddTags("EmailTemplate", "GetEmailTemplateDetailByTemplateIdAsync", "Error")
                    .Submit();
                return null;
            }
        }

        /// <summary>
        /// Creates a template header and one content row per supplied language under a fresh
        /// display number, returning its id, or null when the user is not signed in, has no
        /// company, sent no contents, or an exception occurs.
        /// </summary>
        public async Task<CreateEmailTemplateResponseViewModel?> CreateEmailTemplateAsync(
            CreateEmailTemplateRequestViewModel request)
        {
            try
            {
                // ตรวจสอบว่า user login อยู่หรือไม่
                if (!_systemUser.IsAuthenticated())
                {
                    return null;
                }

                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;
                var userId = _systemUser.UserId;

                if (string.IsNullOrEmpty(companyCode))
                {
                    return null;
                }

                // The display id lives only in the contents, so a template without contents could not be found again
                if (request.Contents?.Any() != true)
                {
                    return null;
                }

                // ดึง DisplayTemplateId ถัดไปโดย query ผ่าน EmailTemplateContent ที่มี DisplayTemplateId
                var existingTemplates = await _emailTemplateRepository.GetByCompanyCodeAsync(companyCode);
                // The highest display id across all contents of the company, with 1 used when
                // there are none, so the first template gets 2 and ET001 stays free; with contents
                // numbered 2 and 5 the next is 6.
                var maxDisplayTemplateId = existingTemplates
                    .SelectMany(t => t.EmailTemplateContents ?? new List<EmailTemplateContent>())
                    .Select(c => c.DisplayTemplateId)
                    .DefaultIfEmpty(1)
                    .Max();
                // Two creations reading the same maximum would be given the same number, as
                // nothing here reserves it.
                int nextDisplayTemplateId = maxDisplayTemplateId + 1;

                // สร้าง EmailTemplate
                var emailTemplate = new EmailTemplate
                {
                    CompanyCode = companyCode,
                    TemplateName = request.TemplateName,
                    IsActive = request.IsActive,
                    IsDefault = request.IsDefault,
                    DateCreated = DateTime.UtcNow,
                    CreatedByUserId = userId
                };

                // The header is saved before its contents so that emailTemplate.EmailTemplateId,
                // read by each content below, holds the stored key.
                _emailTemplateRepository.Add(emailTemplate);
                await _emailTemplateRepository.SaveChangesAsync();

                // สร้าง EmailTemplateContent ของแต่ละภาษา
                if (request.Contents?.Any() == true)
                {
                    foreach (var contentViewModel in request.Contents)
                    {
                        // Convert LanguageId (0 = TH, 1 = EN) to LanguageCode
                        var languageCode = contentViewModel.LanguageId.ToString();

                        // Every language row of this template shares the same DisplayTemplateId
                        // and starts at version 1; LanguageCode holds the id as text, so TH is
                        // stored as "0" and EN as "1".
                        var content = new EmailTemplateContent
                        {
                            EmailTemplateId = emailTemplate.EmailTemplateId,
                            DisplayTemplateId = nextDisplayTemplateId,
                            LanguageCode = languageCode,
                            MJMLContent = contentViewModel.RawContent,
                            Version = 1,
                            IsActive = true,
                            DateCreated = DateTime.UtcNow,
                            CreatedByUserId = userId
                        };
                        // Contents are attached through the header's collection and written by the
                        // second save; if that save throws, the header saved above remains without
                        // contents.
                        emailTemplate.EmailTemplateContents.Add(content);
                    }
                    await _emailTemplateRepository.SaveChangesAsync();
                }

                // D3 pads to at least three digits: 6 becomes "ET006", while 1234 stays "ET1234".
                var templateId = $"ET{nextDisplayTemplateId:D3}";

                return new CreateEmailTemplateResponseViewModel
                {
                    TemplateId = templateId,
                    TemplateName = request.TemplateName,
                    IsActive = request.IsActive,
                    IsDefault = request.IsDefault
                };
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("EmailTemplate", "CreateEmailTemplateAsync", "Error")
                    .Submit();
                return null;
            }
        }

        /// <summary>
        /// Renames or re-activates a template and, when contents are supplied, stores them as a new
        /// version; returns null for the default template, bad ids, a missing template, no
        /// signed-in user or any exception.
        /// </summary>
        public async Task<UpdateEmailTemplateResponseViewModel?> UpdateEmailTemplateAsync(
            UpdateEmailTemplateRequestViewModel request)
        {
            // Declared outside the try so the catch block can attach the company code to the error
            // report.
            string? companyCode = null;
            try
            {
                // ตรวจสอบว่า user login อยู่หรือไม่
                if (!_systemUser.IsAuthenticated())
                {
                    return null;
                }

                await _systemUser.LoadUser();
                companyCode = _systemUser.CompanyCode;
                var userId = _systemUser.UserId;

                if (string.IsNullOrEmpty(companyCode))
                {
                    return null;
                }

                // ไม่อนุญาตให้ update Default template (ET001)
                if (request.TemplateId == DefaultTemplateId)
                {
                    // The string check rejects only the exact text "ET001"; the stored IsDefault
                    // flag below also guards against editing a default template.
                    return null;
                }

                // Parse template ID (เช่น "ET002" -> 2)
                int displayTemplateId;
                // Same parsing as the detail lookup: "ET002" gives 2 and "ETx" gives null.
                if (request.TemplateId.StartsWith("ET") && request.TemplateId.Length >= 3)
                {
                    if (!int.TryParse(request.TemplateId.Substring(2), out displayTemplateId))
                    {
                        return null;
                    }
                }
                else if (!int.TryParse(request.TemplateId, out displayTemplateId))
                {
                    return null;
                }

                // ดึงข้อมูล template
                var existingTemplate = await _emailTemplateRepository.GetByDisplayTemplateIdAndCompanyCodeForUpdateAsync(displayTemplateId, companyCode);
                if (existingTemplate == null)
                {
                    return null;
                }

                // ไม่อนุญาตให้ update default template
                if (existingTemplate.IsDefault)
                {
                    // A template flagged IsDefault in storage is refused even when its display id
                    // is not 1.
                    return null;
                }

                // อัพเดท header
                existingTemplate.TemplateName = request.TemplateName;
                // The header fields change even when the request has no contents, so a rename
                // alone is possible.
                existingTemplate.IsActive = request.IsActive;
                existingTemplate.DateModified = DateTime.UtcNow;
                existingTemplate.ModifiedByUserId = userId;

                // สร้าง content ใหม่แบบ append (ไม่ลบของเก่า)
                // Version จะเพิ่มขึ้นตาม content ล่าสุดของ displayTemplateId นี้
                var activeContents = existingTemplate.EmailTemplateContents?
                    .Where(c => c.IsActive)
                    .ToList();

                // ปิด isActive ของ content เก่าก่อน, only when new contents replace them
                if (activeContents?.Any() == true && request.Contents?.Any() == true)
                {
                    // Old rows are only deactivated, never deleted, and only when new contents
                    // arrive; a header-only update keeps the current content active.
                    foreach (var oldContent in activeContents)
                    {
                        oldContent.IsActive = false;
                        oldContent.DateModified = DateTime.UtcNow;
                        oldContent.ModifiedByUserId = userId;
                    }
                }

                // บันทึก header
                _emailTemplateRepository.Update(existingTemplate);

                // คำนวณ version ใหม่ (recalculate หลังจาก mutation)
                var maxVersion = existingTemplate.EmailTemplateContents?.Select(c => c.Version).Max() ?? 0;
                // The maximum covers deactivated rows too, so versions keep rising: rows at
                // versions 1 and 2 give new rows version 3.
                var newVersion = maxVersion + 1;

                // สร้าง content ใหม่พร้อม version ใหม่
                if (request.Contents?.Any() == true)
                {
                    foreach (var contentViewModel in request.Contents)
                    {
                        // Convert LanguageId (0 = TH, 1 = EN) to LanguageCode
                        var languageCode = contentViewModel.LanguageId.ToString();

                        // New rows reuse the template's display id, so lookups by that id still
                        // find it after each version.
                        var newContent = new EmailTemplateContent
                        {
                            EmailTemplateId = existingTemplate.EmailTemplateId,
                            DisplayTemplateId = displayTemplateId,
                            LanguageCode = languageCode,
                            MJMLContent = contentViewModel.RawContent,
                            Version = newVersion,
                            IsActive = true,
                            DateCreated = DateTime.UtcNow,
                            CreatedByUserId = userId
                        };
                        existingTemplate.EmailTemplateContents.Add(newContent);
                    }
                }
                // One save writes the header change, the deactivations and the new rows together.
                await _emailTemplateRepository.SaveChangesAsync();

                var templateId = $"ET{displayTemplateId:D3}";

                // Version is the computed newVersion even when no contents were supplied and no
                // row of that version was added.
                return new UpdateEmailTemplateResponseViewModel
                {
                    TemplateId = templateId,
                    TemplateName = request.TemplateName,
                    IsActive = request.IsActive,
                    IsDefault = existingTemplate.IsDefault,
                    Version = newVersion
                };
            }
            catch (Exception ex)
            {
                // request is still null-checked here because the catch can be reached from any
                // step above.
                ex.ToExceptionless()
                    .AddTags("EmailTemplate", "UpdateEmailTemplateAsync", "Error")
                    .SetProperty("TemplateId", request?.TemplateId)
                    .SetProperty("CompanyCode", companyCode)
                    .Submit();
                return null;
            }
        }

        /// <summary>
        /// Returns the template id chosen for each document code of a company profile, with ET001
        /// filled in for codes that have no setting; it does not consult the signed-in user.
        /// </summary>
        public async Task<EmailTemplateSettingsResponseViewModel> GetEmailTemplateSettingsAsync(string companyProfileId)
        {
            try
            {
                // The result is iterated directly, so a null return would throw and land in the
                // catch below.
                var settings = await _emailTemplateSettingRepository.GetByCompanyProfileIdAsync(companyProfileId);
                var response = new EmailTemplateSettingsResponseViewModel();

                foreach (var setting in settings)
                {
                    // The stored number is formatted like display ids elsewhere, e.g. 7 becomes
                    // "ET007".
                    var templateIdFormatted = $"ET{setting.TemplateId:D3}";
                    // Codes outside the known set are ignored, and a second row with the same code
                    // overwrites the earlier one.
                    switch (setting.DocumentCode)
                    {
                        case InvoiceDocumentCode:
                            response.Invoice = templateIdFormatted;
                            break;
                        case DebitNoteDocumentCode:
                            response.DebitNote = templateIdFormatted;
                            break;
                        case CreditNoteDocumentCode:
                            response.CreditNote = templateIdFormatted;
                            break;
                        case ReceiptDocumentCode:
                            response.Receipt = templateIdFormatted;
                            break;
                        case TaxInvoiceDocumentCode:
                            response.TaxInvoice = templateIdFormatted;
                            break;
                        case InvoiceTaxInvoiceDocumentCode:
                            response.Invoice_TaxInvoice = templateIdFormatted;
                            break;
                        case ReceiptTaxInvoiceDocumentCode:
                            response.Receipt_TaxInvoice = templateIdFormatted;
                            break;
                        case DeliveryOrderTaxInvoiceDocumentCode:
                            response.DeliveryOrder_TaxInvoice = templateIdFormatted;
                            break;
                        case AbbreviatedTaxInvoiceDocumentCode:
                            response.AbbreviatedTaxInvoice = templateIdFormatted;
                            break;
                        case ReceiptAbbreviatedTaxInvoiceDocumentCode:
                            response.Receipt_AbbreviatedTaxInvoice = templateIdFormatted;
                            break;
                    }
                }

                // These fallbacks make every property non-null on success, unlike the error path
                // below.
                if (response.Invoice == null) response.Invoice = DefaultTemplateId;
                if (response.DebitNote == null) response.DebitNote = DefaultTemplateId;
                if (response.CreditNote == null) response.CreditNote = DefaultTemplateId;
                if (response.Receipt == null) response.Receipt = DefaultTemplateId;
                if (response.TaxInvoice == null) response.TaxInvoice = DefaultTemplateId;
                if (response.Invoice_TaxInvoice == null) response.Invoice_TaxInvoice = DefaultTemplateId;
                if (response.Receipt_TaxInvoice == null) response.Receipt_TaxInvoice = DefaultTemplateId;
                if (response.DeliveryOrder_TaxInvoice == null) response.DeliveryOrder_TaxInvoice = DefaultTemplateId;
                if (response.AbbreviatedTaxInvoice == null) response.AbbreviatedTaxInvoice = DefaultTemplateId;
                if (response.Receipt_AbbreviatedTaxInvoice == null) response.Receipt_AbbreviatedTaxInvoice = DefaultTemplateId;

                return response;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("EmailTemplate", "GetEmailTemplateSettingsAsync", "Error")
                    .SetProperty("CompanyProfileId", companyProfileId)
                    .Submit();
                // On error the properties stay unset, with no ET001 fallbacks applied.
                return new EmailTemplateSettingsResponseViewModel();
            }
        }

        /// <summary>
        /// Stores the template choice for each document code present in the request for one company
        /// profile, creating or updating one setting row per code; the Message property carries the
        /// reason on failure.
        /// </summary>
        public async Task<EmailTemplateSettingsUpdateResponseViewModel> UpdateEmailTemplateSettingsAsync(
            string companyProfileId,
            EmailTemplateSettingsRequestViewModel request)
        {
            try
            {
                // ตรวจสอบว่า user login อยู่หรือไม่
                if (!_systemUser.IsAuthenticated())
                {
                    return new EmailTemplateSettingsUpdateResponseViewModel { Message = "Unauthorized access" };
                }

                await _systemUser.LoadUser();
                var companyCode = _systemUser.CompanyCode;
                var userId = _systemUser.UserId;

                if (string.IsNullOrEmpty(companyCode))
                {
                    return new EmailTemplateSettingsUpdateResponseViewModel { Message = "Company code not found" };
                }

                // Only fields the request filled in are collected, so empty fields leave their
                // existing settings untouched.
                var mappings = new List<(string DocumentCode, int? TemplateId)>();

                // ParseTemplateId yields null for text it cannot parse, and such entries are
                // skipped in the loop below.
                if (!string.IsNullOrEmpty(request.Invoice))
                    mappings.Add((InvoiceDocumentCode, ParseTemplateId(request.Invoice)));
                if (!string.IsNullOrEmpty(request.DebitNote))
                    mappings.Add((DebitNoteDocumentCode, ParseTemplateId(request.DebitNote)));
                if (!string.IsNullOrEmpty(request.CreditNote))
                    mappings.Add((CreditNoteDocumentCode, ParseTemplateId(request.CreditNote)));
                if (!string.IsNullOrEmpty(request.Receipt))
                    mappings.Add((ReceiptDocumentCode, ParseTemplateId(request.Receipt)));
                if (!string.IsNullOrEmpty(request.TaxInvoice))
                    mappings.Add((TaxInvoiceDocumentCode, ParseTemplateId(request.TaxInvoice)));
                if (!string.IsNullOrEmpty(request.Invoice_TaxInvoice))
                    mappings.Add((InvoiceTaxInvoiceDocumentCode, ParseTemplateId(request.Invoice_TaxInvoice)));
                if (!string.IsNullOrEmpty(request.Receipt_TaxInvoice))
                    mappings.Add((ReceiptTaxInvoiceDocumentCode, ParseTemplateId(request.Receipt_TaxInvoice)));
                if (!string.IsNullOrEmpty(request.DeliveryOrder_TaxInvoice))
                    mappings.Add((DeliveryOrderTaxInvoiceDocumentCode, ParseTemplateId(request.DeliveryOrder_TaxInvoice)));
                if (!string.IsNullOrEmpty(request.AbbreviatedTaxInvoice))
                    mappings.Add((AbbreviatedTaxInvoiceDocumentCode, ParseTemplateId(request.AbbreviatedTaxInvoice)));
                if (!string.IsNullOrEmpty(request.Receipt_AbbreviatedTaxInvoice))
                    mappings.Add((ReceiptAbbreviatedTaxInvoiceDocumentCode, ParseTemplateId(request.Receipt_AbbreviatedTaxInvoice)));

                // Document codes are handled in the fixed order listed above, each one checked and
                // staged before the next.
                foreach (var (documentCode, templateId) in mappings)
                {
                    // An unparseable id is dropped silently instead of being reported in Message.
                    if (!templateId.HasValue) continue;

                    // ตรวจสอบว่า template ที่ระบุมีอยู่จริง (ยกเว้น ET001 ซึ่งเป็น default)
                    if (templateId.Value != 1)
                    {
                        // Any number other than 1 must match a stored template of the same
                        // company, so a profile cannot point at another company's template.
                        var existingTemplate = await _emailTemplateRepository.GetByDisplayTemplateIdAndCompanyCodeAsync(templateId.Value, companyCode);
                        if (existingTemplate == null)
                        {
                            // This return is reached before SaveChangesAsync, so the settings
                            // staged for earlier codes in this request are not saved by this call.
                            return new EmailTemplateSettingsUpdateResponseViewModel
                            {
                                Message = $"Template ID ET{templateId.Value:D3} does not exist"
                            };
                        }
                    }

                    // Upsert keyed by profile and document code: an existing row is changed in
                    // place, otherwise a new one is added.
                    var existingSetting = await _emailTemplateSettingRepository.GetByCompanyProfileIdAndDocumentCodeAsync(companyProfileId, documentCode);
                    if (existingSetting != null)
                    {
                        existingSetting.TemplateId = templateId.Value;
                        existingSetting.DateModified = DateTime.UtcNow;
                        existingSetting.ModifiedByUserId = userId;
                        _emailTemplateSettingRepository.Update(existingSetting);
                    }
                    else
                    {
                        var newSetting = new EmailTemplateSetting
                        {
                            CompanyProfileId = companyProfileId,
                            CompanyCode = companyCode,
                            DocumentCode = documentCode,
                            TemplateId = templateId.Value,
                            DateCreated = DateTime.UtcNow,
                            CreatedByUserId = userId
                        };
                        _emailTemplateSettingRepository.Add(newSetting);
                    }
                }

                // A single save writes every staged change; when the request held no usable fields
                // it runs with nothing staged and still reports success.
                await _emailTemplateSettingRepository.SaveChangesAsync();

                return new EmailTemplateSettingsUpdateResponseViewModel
                {
                    CompanyProfileId = companyProfileId
                };
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("EmailTemplate", "UpdateEmailTemplateSettingsAsync", "Error")
                    .SetProperty("CompanyProfileId", companyProfileId)
                    .Submit();
                // The exception message is copied into the response text sent back to the caller.
                return new EmailTemplateSettingsUpdateResponseViewModel { Message = "Failed to update email template settings: " + ex.Message };
            }
        }

        /// <summary>
        /// Looks up the company by a numeric client id and returns its template counts, or null
        /// when the company or its code is missing.
        /// </summary>
        public async Task<EmailTemplateCountResponseViewModel?> GetEmailTemplateCountByClientIdAsync(string clientId)
        {
            try
            {
                // Non-numeric ids and values of zero or below are rejected by throwing, e.g. "0"
                // and "abc" both fail.
                if (!int.TryParse(clientId, out var clientIdInt) || clientIdInt <= 0)
                {
                    throw new ArgumentException("Invalid client ID format", nameof(clientId));
                }

                // The client id is resolved to a company first because templates are stored by
                // company code.
                var company = await _companyRepository.GetByRefClientId(clientIdInt);
                if (company == null)
                {
                    return null;
                }

                var companyCode = company.CompanyCode;
                if (string.IsNullOrEmpty(companyCode))
                {
                    return null;
                }

                // The shape of the counts is whatever the repository returns; it is passed through
                // unchanged.
                var templateCountData = await _emailTemplateRepository.GetTemplateCountByCompanyCodeAsync(companyCode);

                return new EmailTemplateCountResponseViewModel
                {
                    Data = templateCountData
                };
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("EmailTemplate", "GetEmailTemplateCountByClientIdAsync", "Error")
                    .SetProperty("ClientId", clientId)
                    .Submit();
                // Unlike the other methods, errors here are logged and rethrown, so callers
                // receive the ArgumentException and any repository failure.
                throw;
            }
        }

        /// <summary>
        /// Turns "ET005" into 5 and "5" into 5; null, blank, "ET" followed by non-digits, or any
        /// other text give null.
        /// </summary>
        private int? ParseTemplateId(string? templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId))
                return null;

            // The prefix check is case-sensitive, so "et005" is not stripped and fails the plain
            // parse, giving null.
            if (templateId.StartsWith("ET") && templateId.Length >= 3)
            {
                if (int.TryParse(templateId.Substring(2), out var parsedId))
                    return parsedId;
            }
            else if (int.TryParse(templateId, out var parsedId))
            {
                return parsedId;
            }

            return null;
        }

        /// <summary>
        /// Every template is mapped in order; a null element would produce a null entry in the
        /// list.
        /// </summary>
        private List<CustomEmailTemplateViewModel> MapToViewModels(List<EmailTemplate> templates)
        {
            return templates.Select(MapToViewModel).ToList();
        }

        /// <summary>
        /// Builds the list entry for one template, taking its display id from its contents because
        /// the header holds none.
        /// </summary>
        private CustomEmailTemplateViewModel? MapToViewModel(EmailTemplate template)
        {
            if (template == null)
            {
                return null;
            }

            // DisplayTemplateId อยู่ใน EmailTemplateContent
            var displayTemplateId = template.EmailTemplateContents?.FirstOrDefault(c => c.DisplayTemplateId > 0)?.DisplayTemplateId;

            // A template with no content whose display id is positive is shown as ET001.
            var templateId = displayTemplateId.HasValue
                ? $"ET{displayTemplateId.Value:D3}"
                : DefaultTemplateId;

            // IsDefault here follows the computed id, not the stored IsDefault flag.
            return new CustomEmailTemplateViewModel
            {
                TemplateId = templateId,
                TemplateName = template.TemplateName,
                IsActive = template.IsActive,
                IsDefault = templateId == DefaultTemplateId
            };
        }

        /// <summary>
        /// Builds the detail reply from a stored template, ensuring exactly one TH and one EN entry
        /// exist even when contents are missing, with TH listed before EN.
        /// </summary>
        private async Task<EmailTemplateDetailResponseViewModel?> MapToDetailResponseViewModelAsync(EmailTemplate template, int displayTemplateId)
        {
            if (template == null)
            {
                return null;
            }

            var contents = new List<EmailTemplateContentViewModel>();

            if (template.EmailTemplateContents?.Any() == true)
            {
                // Each content row loaded on the template is added as is, and an empty MJMLContent
                // falls back to the built-in file for that language.
                foreach (var content in template.EmailTemplateContents)
                {
                    contents.Add(new EmailTemplateContentViewModel
                    {
                        LanguageId = GetLanguageId(content.LanguageCode),
                        RawContent = content.MJMLContent ?? await GetContentForLanguageAsync(content.LanguageCode)
                    });
                }
            }

            // Presence is judged after mapping, so a row coded "1" or "EN" counts as English and
            // anything else counts as Thai.
            var hasTH = contents.Any(c => c.LanguageId == 0);
            var hasEN = contents.Any(c => c.LanguageId == 1);

            if (!hasTH)
            {
                contents.Add(new EmailTemplateContentViewModel
                {
                    LanguageId = 0,
                    RawContent = await GetContentForLanguageAsync("TH")
                });
            }
            if (!hasEN)
            {
                contents.Add(new EmailTemplateContentViewModel
                {
                    LanguageId = 1,
                    RawContent = await GetContentForLanguageAsync("EN")
                });
            }

            // Sorting by language id puts TH (0) before EN (1), whatever order the rows came in.
            contents = contents.OrderBy(c => c.LanguageId).ToList();

            var templateId = $"ET{displayTemplateId:D3}";
            // Version is the highest version among the loaded rows, or 1 when the collection is
            // null.
            var version = template.EmailTemplateContents?.Max(c => c.Version) ?? 1;

            return new EmailTemplateDetailResponseViewModel
            {
                TemplateId = templateId,
                TemplateName = template.TemplateName,
                IsActive = template.IsActive,
                IsDefault = template.IsDefault,
                Version = version,
                Contents = contents
            };
        }

        /// <summary>
        /// Maps the stored language code to a numeric id: "0" or "TH" gives 0, "1" or "EN" gives 1;
        /// matching is exact, so any other value, lowercase included, gives 0.
        /// </summary>
        private int GetLanguageId(string languageCode)
        {
            return languageCode switch
            {
                "0" => 0,
                "1" => 1,
                "TH" => 0,
                "EN" => 1,
                _ => 0
            };
        }

        /// <summary>
        /// Picks the built-in MJML file for a language code and reads it; codes are upper-cased
        /// first, so "en" finds the English file, and unknown or null codes use the Thai file.
        /// </summary>
        private async Task<string> GetContentForLanguageAsync(string? languageCode)
        {
            // Both the numeric codes written by the create and update paths and the letter codes
            // are accepted.
            var fileName = languageCode?.ToUpper() switch
            {
                "0" => "emailDefaultTH.mjml",
                "1" => "emailDefaultEN.mjml",
                "TH" => "emailDefaultTH.mjml",
                "EN" => "emailDefaultEN.mjml",
                _ => "emailDefaultTH.mjml"
            };

            return await ReadMjmlFileAsync(fileName);
        }

        /// <summary>
        /// Returns the file text, or null when it is not found in either folder or reading it
        /// throws.
        /// </summary>
        private async Task<string?> ReadMjmlFileAsync(string fileName)
        {
            try
            {
                // Relative paths resolve against the process's current directory, so which of the
                // two folders matches depends on where the process was started.
                var filePath = Path.Combine("Template", fileName);
                if (File.Exists(filePath))
                {
                    return await File.ReadAllTextAsync(filePath);
                }

                var apiFilePath = Path.Combine("valdaRia.API", "Template", fileName);
                if (File.Exists(apiFilePath))
                {
                    return await File.ReadAllTextAsync(apiFilePath);
                }

                // Null here reaches callers as a null RawContent rather than as an error.
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
