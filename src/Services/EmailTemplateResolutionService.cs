using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Models;
using Exceptionless;

namespace valdaRia.Core.Application.Services;

/// <summary>
/// Email Template Resolution Service with simplified priority system
/// Priority Order: ET-004 → ET-001 (DB: CompanyProfileId + DocumentCode, Code: Hardcoded default)
/// </summary>
public class EmailTemplateResolutionService : IEmailTemplateResolutionService
{
    private readonly IEmailTemplateSettingRepository _emailTemplateSettingRepository;
    private readonly IEmailTemplateContentRepository _emailTemplateContentRepository;
    
    // Hardcoded default template (ET-001)
    private const string DefaultTemplateId = "ET001";
    
    public EmailTemplateResolutionService(
        IEmailTemplateSettingRepository emailTemplateSettingRepository,
        IEmailTemplateContentRepository emailTemplateContentRepository)
    {
        _emailTemplateSettingRepository = emailTemplateSettingRepository;
        _emailTemplateContentRepository = emailTemplateContentRepository;
    }

    /// <summary>
    /// Resolve email template using simplified priority system
    /// Priority: ET-004 → ET-001 (DB: CompanyProfileId + DocumentCode, Code: Hardcoded)
    /// </summary>
    /// <param name="companyProfileId">Seller company profile ID</param>
    /// <param name="documentCode">Document code (INVOICE, RECEIPT, etc.)</param>
    /// <param name="languageCode">Language code (EN, TH)</param>
    /// <returns>Resolved email template content (never null)</returns>
    public async Task<EmailTemplateContent> ResolveTemplateAsync(string companyProfileId, string documentCode, string languageCode)
    {
        try
        {
            // Normalize language code at the beginning
            var normalizedLanguageCode = NormalizeLanguageCode(languageCode);
            
            // 1. Try to get seller email template setting (ET-004)
            var sellerSetting = await _emailTemplateSettingRepository
                .GetByCompanyProfileIdAndDocumentCodeAsync(companyProfileId, documentCode);
            
            if (sellerSetting != null)
            {
                // The trailing true is passed on every lookup; if this lookup finds nothing, the
                // seller setting is ignored and the default is used rather than an error raised.
                var sellerTemplate = await _emailTemplateContentRepository
                    .GetByDisplayTemplateIdAndLanguageCodeAsync(sellerSetting.CompanyCode, sellerSetting.TemplateId, normalizedLanguageCode, true);
                
                if (sellerTemplate != null)
                {
                    return sellerTemplate;
                }
            }
            
            // 2. No seller setting or template found, use hardcoded default (ET-001)
            return await GetDefaultTemplateContentAsync(normalizedLanguageCode);
        }
        catch (Exception ex)
        {
            // The raw, un-normalized language code is logged so the caller's original value is
            // visible in monitoring.
            ex.ToExceptionless()
                .AddTags("EmailTemplateResolution", "ResolveTemplateAsync", "Error")
                .SetProperty("CompanyProfileId", companyProfileId)
                .SetProperty("DocumentCode", documentCode)
                .SetProperty("LanguageCode", languageCode)
                .Submit();
            
            // Return default template on error (normalize language code again)
            var normalizedLanguageCode = NormalizeLanguageCode(languageCode);
            // The fallback is awaited inside the catch, so it must not throw;
            // GetDefaultTemplateContentAsync catches everything and always returns a template.
            return await GetDefaultTemplateContentAsync(normalizedLanguageCode);
        }
    }
    
    /// <summary>
    /// Overload method that accepts numeric language ID
    /// </summary>
    /// <param name="companyProfileId">Seller company profile ID</param>
    /// <param name="documentCode">Document code (INVOICE, RECEIPT, etc.)</param>
    /// <param name="languageId">Language ID (0=TH, 1=EN)</param>
    /// <returns>Resolved email template content (never null)</returns>
    public async Task<EmailTemplateContent> ResolveTemplateAsync(string companyProfileId, string documentCode, int languageId)
    {
        // Convert numeric language ID to string language code for internal processing
        var languageCode = languageId.ToString();
        // languageId.ToString() yields "0" or "1" for the documented IDs; any other number,
        // including negatives, falls through normalization to Thai.
        return await ResolveTemplateAsync(companyProfileId, documentCode, languageCode);
    }
    
    /// <summary>
    /// Normalize language code from various inputs
    /// TH and 0 → 0 (Thai)
    /// EN and 1 → 1 (English)
    /// </summary>
    /// <param name="languageCode">Language code (can be "TH", "EN", "0", "1")</param>
    /// <returns>Normalized language code ("0" or "1")</returns>
    private string NormalizeLanguageCode(string languageCode)
    {
        if (string.IsNullOrEmpty(languageCode))
            return "0"; // Default to Thai

        // ToUpper uses the current culture, so a value like "en" is matched only where culture
        // casing maps it to "EN"; anything unmatched, such as "2" or "FR", silently becomes Thai.
        return languageCode.ToUpper() switch
        {
            "TH" => "0",    // Thai
            "EN" => "1",    // English
            "0" => "0",     // Thai
            "1" => "1",     // English
            _ => "0"        // Default to Thai for unknown values
        };
    }
    
    /// <summary>
    /// Get hardcoded default template content (ET-001)
    /// </summary>
    /// <param name="languageCode">Normalized language code ("0" = TH, "1" = EN)</param>
    /// <returns>Default email template content</returns>
    private async Task<EmailTemplateContent> GetDefaultTemplateContentAsync(string languageCode)
    {
        try
        {
            // Try to load hardcoded default template from Template folder
            var templateFileName = $"emailDefault{(languageCode == "0" ? "TH" : "EN")}.mjml";
            // A null result (file in neither folder, or unreadable) becomes an empty MJML body
            // below, so callers can receive a template with no content.
            var templateContent = await ReadMjmlFileAsync(templateFileName);
            
            return new EmailTemplateContent
            {
                DisplayTemplateId = 1, // ET-001
                LanguageCode = languageCode, // Store as 0 or 1
                MJMLContent = templateContent ?? string.Empty,
                Version = 1,
                IsActive = true,
                DateCreated = DateTime.UtcNow
            };
        }
        catch
        {
            // Return minimal template on error
            return new EmailTemplateContent
            {
                DisplayTemplateId = 1, // ET-001
                LanguageCode = languageCode, // Store as 0 or 1
                MJMLContent = string.Empty,
                Version = 1,
                IsActive = true,
                DateCreated = DateTime.UtcNow
            };
        }
    }
    
    /// <summary>
    /// Read MJML file from Template folder
    /// </summary>
    /// <param name="fileName">MJML file name</param>
    /// <returns>MJML content or null if not found</returns>
    private async Task<string?> ReadMjmlFileAsync(string fileName)
    {
        try
        {
            // Try relative path first (for unit tests)
            var relativePath = Path.Combine("Template", fileName);
            // Both paths are relative to the process working directory, not the assembly location,
            // so which file is found depends on where the host was started.
            if (File.Exists(relativePath))
            {
                return await File.ReadAllTextAsync(relativePath);
            }
            
            // Try the API project's Template folder
            var apiFilePath = Path.Combine("valdaRia.API", "Template", fileName);
            if (File.Exists(apiFilePath))
            {
                return await File.ReadAllTextAsync(apiFilePath);
            }
            
            return null;
        }
        catch
        {
            return null;
        }
    }
}
