/*
 * Emails issued documents and cancellation notices to a job's buyer addresses, and tracks each
 * recipient's delivery state in three places: the job's EmailStatusId, a per-address delivery
 * report row and the job timeline. SendDocumentToBuyer builds a placeholder dictionary with
 * GenerateData and then takes one of two routes. It either fills a file-based HTML template
 * through the email service, or substitutes the values into a resolved MJML template, renders it
 * to HTML and sends that. HandleEmailResult then records each address's outcome, and
 * UpdateStatusEmailCallbackAsync later moves an address to Delivered or Failed when a provider
 * callback arrives. Cancellation, batch status updates and repository pass-through queries also
 * live here, and status changes are announced on the event bus. A single MjmlRenderer created in
 * the constructor serves every rendering path.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using System.Threading;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Models;
using AutoMapper;
using Microsoft.Extensions.Options;
using valdaRia.Core.Domain.Models;
using EventBus.Abstractions;
using valdaRia.Core.Generator.Events;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.Events;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Core.Domain.Helpers;
using Exceptionless;
using Gofive.RabbitMail.Client.Common;
using Gofive.RabbitMail.Client.Models;
using Microsoft.Extensions.Logging;
using ZonedDateTime;
using Mjml.Net;
using Mapster;
using LinqKit;
using System.Text.RegularExpressions;
using System.Net;


namespace valdaRia.Core.Application.Services
{
    public class JobTaskDetailService : IJobTaskDetailService
    {
        private readonly IMapper mapper;
        private readonly ICompanyRepository companyRepository;
        private readonly ICompanyProfileRepository companyProfileRepository;
        private readonly IProductRepository productRepository;
        private readonly ILogoService logoService;
        private readonly IEmailService emailService;
        /// <summary>
        /// Read once at construction. Only TemplatePath is used here, as the folder that holds the
        /// HTML file templates for the send and cancel emails.
        /// </summary>
        private readonly AppSettings appSettings;
        private readonly IConfigurationRepository configurationRepository;
        private readonly IJobTaskDetailRepository jobTaskDetailRepository;
        private readonly IEmailDeliveryReportRepository emailDeliveryReportRepository;
        private readonly IJobTaskDetailHistoryService jobTaskDetailHistoryService;
        private readonly ISystemUser systemUser;
        private readonly IEventBus eventBus;
        private readonly ICustomerRepository customerRepository;
        /// <summary>
        /// Written to ModifiedBy by UpdateStatusTaskDetails. CancelledAsync writes the current
        /// user's id instead.
        /// </summary>
        private readonly string systemName = "valdaRia System";
        private readonly IEmailTemplateService emailTemplateService;
        private readonly IEmailTemplateSettingRepository emailTemplateSettingRepository;
        private readonly IEmailTemplateResolutionService emailTemplateResolutionService;
        /// <summary>
        /// Created in the constructor rather than injected, and shared by ProcessMjmlTemplate,
        /// ProcessMjmlTemplateContent and CompileMjmlToHtmlAsync.
        /// </summary>
        private readonly MjmlRenderer mjmlRenderer;
        private readonly ILogger<JobTaskDetailService> _logger;

        public JobTaskDetailService(IMapper mapper,
            ICompanyRepository companyRepository,
            ICompanyProfileRepository companyProfileRepository,
            IProductRepository productRepository,
            ILogoService logoService,
            IEmailService emailService,
            IOptionsSnapshot<AppSettings> appSettingsOptions,
            IConfigurationRepository configurationRepository,
            IJobTaskDetailRepository jobTaskDetailRepository,
            IEmailDeliveryReportRepository emailDeliveryReportRepository,
            IJobTaskDetailHistoryService jobTaskDetailHistoryService,
            ISystemUser systemUser,
            IEventBus eventBus,
            ICustomerRepository customerRepository,
            IEmailTemplateService emailTemplateService,
            IEmailTemplateSettingRepository emailTemplateSettingRepository,
            IEmailTemplateResolutionService emailTemplateResolutionService,
            ILogger<JobTaskDetailService> logger)
        {
            this.mapper = mapper;
            this.companyRepository = companyRepository;
            this.companyProfileRepository = companyProfileRepository;
            this.productRepository = productRepository;
            this.logoService = logoService;
            this.emailService = emailService;
            // The snapshot's Value is taken once, so the settings stay fixed for the life of this
            // service instance.
            appSettings = appSettingsOptions.Value;
            this.configurationRepository = configurationRepository;
            this.jobTaskDetailRepository = jobTaskDetailRepository;
            this.emailDeliveryReportRepository = emailDeliveryReportRepository;
            this.jobTaskDetailHistoryService = jobTaskDetailHistoryService;
            this.systemUser = systemUser;
            this.eventBus = eventBus;
            this.customerRepository = customerRepository;
            this.emailTemplateService = emailTemplateService;
            this.emailTemplateSettingRepository = emailTemplateSettingRepository;
            this.emailTemplateResolutionService = emailTemplateResolutionService;
            this.mjmlRenderer = new MjmlRenderer();
            _logger = logger;
        }

        /// <summary>
        /// Sends to the job's stored addresses (emailBuyer is null) and records the send as a first
        /// send rather than a resend.
        /// </summary>
        public Task<bool> SendDocumentToBuyer(string eTaxNo, string documentNo, string language = "en-GB", CancellationToken cancellationToken = default)
        {
            return SendDocumentToBuyer(eTaxNo, documentNo, null, false, language, cancellationToken);
        }

        /// <summary>
        /// Returns true only when every recipient's send succeeded and was recorded. It returns
        /// false when the job is missing, when GenerateData declines, when any address fails or
        /// when anything throws. A non-empty emailBuyer replaces the stored address list with that
        /// single address. isResend only changes which timeline event HandleEmailResult writes on
        /// success.
        /// </summary>
        public async Task<bool> SendDocumentToBuyer(string eTaxNo, string documentNo, string emailBuyer, bool isResend = false, string language = "en-GB", CancellationToken cancellationToken = default)
        {
            try
            {
                // The lookup uses eTaxNo and documentNo only, with no company code, unlike the
                // lookup in CancelledAsync.
                var job = await jobTaskDetailRepository.GetByKey(eTaxNo, documentNo);
                if (job == null)
                {
                    return false;
                }


                // GenerateData returns null when auto-sending is not allowed for this job's seller
                // profile and product. In that case nothing is sent and nothing is recorded.
                var data = await GenerateData(job, EmailSendType.SendPdfDocument, language);
                if (data == null)
                {
                    return false;
                }

                // Maps the culture to the two-letter code the resolver takes. Only "th-TH" gives
                // TH; every other value, null included, gives EN.
                var languageCode = language == "th-TH" ? "TH" : "EN";

                // The profile is found from the first 13 characters of SellerTaxNo. A null profile
                // passes a null profile id to the resolver.
                var companyProfile = await GetCompanyProfileWithTemplateAsync(job);
                var emailTemplate = await emailTemplateResolutionService.ResolveTemplateAsync(
                    companyProfile?.CompanyProfileId.ToString(),
                    GetDocumentCodeFromDocumentType(job.DocumentType),
                    languageCode);

                // The file-template route is taken when the resolved template is null, has
                // DisplayTemplateId 1, or has no MJML content. For example, a template with
                // DisplayTemplateId 2 and non-empty MJMLContent goes to the MJML route below.
                if (emailTemplate?.DisplayTemplateId == 1 || emailTemplate?.MJMLContent == null || string.IsNullOrEmpty(emailTemplate.MJMLContent))
                {
                    var currentLanguage = language == "th-TH" ? "th-TH" : "en-GB";
                    // Any language other than th-TH uses the English HTML file.
                    var templateFileName = currentLanguage == "th-TH" ? "emailSendPdfDocumentTH.html" : "emailSendPdfDocumentEn.html";
                    var templateFilePath = Path.Combine(appSettings.TemplatePath, templateFileName);

                    List<string> buyerEmail = new List<string>();
                    if (string.IsNullOrEmpty(emailBuyer))
                    {
                        // EmailAddress1 is a comma-separated list. A value with three
                        // comma-separated parts, one of them blank, yields two addresses, because
                        // empty parts are dropped and every part is trimmed.
                        buyerEmail = job.EmailAddress1.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => s.Trim()).ToList();
                    }
                    else
                    {
                        // An explicit address is used as given, without splitting, so it is
                        // expected to hold a single recipient.
                        buyerEmail.Add(emailBuyer);
                    }

                    // GenerateData sets sender only for an active custom domain. Otherwise it is
                    // null and the fixed fallback address is used.
                    var sender = data.GetValueOrDefault("sender") ?? "notification@mailer.example";
                    // GenerateData has already URL-encoded this value, so it can go straight into
                    // the callback path below.
                    var documentNoForUrl = data.GetValueOrDefault("documentNo");
                    var subject = data.GetValueOrDefault("subject");
                    var urlApi = data.GetValueOrDefault("urlApi");
                    var replyEmail = data.GetValueOrDefault("replyEmail");
                    var senderName = data.GetValueOrDefault("senderName");

                    bool allSuccess = true;
                    foreach (var email in buyerEmail)
                    {
                        // The same URL is built for every recipient. It holds eTaxNo and the
                        // encoded document number, which are the two keys
                        // UpdateStatusEmailCallbackAsync takes.
                        var urlNotification = $"{urlApi}/v2/emails/{eTaxNo}/{documentNoForUrl}/callback";

                        // The email service fills the HTML file with the data dictionary. A failed
                        // address does not stop the loop, so the remaining addresses are still
                        // tried.
                        var result = await emailService.SendNotificationFromHtmlTemplate(data, templateFilePath, email, subject, null, replyEmail, sender, urlNotification, senderName);

                        // HandleEmailResult writes the outcome for this address and returns false
                        // on a failed send or on an error while recording it.
                        if (!await HandleEmailResult(result, job, email, isResend, eTaxNo, documentNo))
                        {
                            allSuccess = false;
                        }
                    }

                    return allSuccess;
                }
                else
                {
                    // Placeholders are substituted before the MJML is rendered. On any problem,
                    // ProcessMjmlTemplateContent returns a short fallback HTML body instead of
                    // throwing, so the send still goes ahead with that body.
                    var emailHtml = ProcessMjmlTemplateContent(emailTemplate, data);

                    List<string> buyerEmail = new List<string>();
                    if (string.IsNullOrEmpty(emailBuyer))
                    {
                        buyerEmail = job.EmailAddress1.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => s.Trim()).ToList();
                    }
                    else
                    {
                        buyerEmail.Add(emailBuyer);
                    }

                    var sender = data.GetValueOrDefault("sender") ?? "notification@mailer.example";
                    var subject = data.GetValueOrDefault("subject");
                    var replyEmail = data.GetValueOrDefault("replyEmail");
                    var senderName = data.GetValueOrDefault("senderName");

                    bool allSuccess = true;
                    foreach (var email in buyerEmail)
                    {
                        // The same rendered HTML goes to every address. Unlike the file-template
                        // route, no callback URL is passed here.
                        var result = await emailService.SendWithGetResponseAsync(email, emailHtml, subject, null, replyEmail, sender, null, senderName);

                        if (!await HandleEmailResult(result, job, email, isResend, eTaxNo, documentNo))
                        {
                            allSuccess = false;
                        }
                    }

                    return allSuccess;
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the lookup, template resolution, rendering or sending, is
                // reported with the call's arguments and turned into false, so callers only see
                // the boolean.
                ex.ToExceptionless()
                    .AddObject(new { eTaxNo, documentNo, emailBuyer, isResend, language }, "SendDocumentToBuyerParameters")
                    .AddTags("JobTaskDetailService", "SendDocumentToBuyer", "Error")
                    .Submit();
                return false;
            }
        }

        /// <summary>
        /// Records one recipient's send outcome on the job, in that address's report row (updated
        /// if one exists, inserted otherwise) and on the timeline. result is dynamic, so IsSuccess
        /// and Message are bound at run time on whichever object the email service returned.
        /// Because the job holds a single EmailStatusId, a multi-address send leaves the status of
        /// the last address handled.
        /// </summary>
        private async Task<bool> HandleEmailResult(dynamic result, JobTaskDetail job, string email, bool isResend, string eTaxNo, string documentNo)
        {
            // Fetched outside the try block, so a failure here reaches SendDocumentToBuyer, whose
            // own catch turns it into false.
            var existingReport = await emailDeliveryReportRepository.GetReportByETaxNoAndDocumentNo(job.EtaxNo, job.DocumentNo, email);

            try
            {
                if (result.IsSuccess)
                {
                    // Success here only means the provider accepted the message. The Delivered or
                    // Failed state is set later, when UpdateStatusEmailCallbackAsync handles a
                    // callback.
                    job.EmailStatusId = (int)DeliveryStatus.QueuedAtEmailProvider;
                    jobTaskDetailRepository.Update(job);
                    // The job status is saved before the timeline and report writes. If one of
                    // those later steps throws, the queued status stays persisted while this
                    // method returns false.
                    await jobTaskDetailRepository.SaveChangesAsync();

                    // isResend selects ResendCompleted over SendCompleted, and the address is
                    // stored as the event data.
                    await jobTaskDetailHistoryService.InsertTimelineAsync(eTaxNo, documentNo, job.DocumentType,
                        job.CompanyCode, isResend ? EventHistoryType.ResendCompleted : EventHistoryType.SendCompleted,
                        UserHistoryType.System, email);

                    if (existingReport != null)
                    {
                        // An existing row is set back to queued with an empty message, for example
                        // when resending to an address that earlier failed.
                        await emailDeliveryReportRepository.UpdateEmailStatusReport(job.EtaxNo, job.DocumentNo, email, DeliveryStatus.QueuedAtEmailProvider, "");
                    }
                    else
                    {
                        var emailDeliveryReport = new EmailDeliveryReport
                        {
                            EtaxNo = job.EtaxNo,
                            CompanyCode = job.CompanyCode,
                            ProductCode = job.ProductCode,
                            TemplateNo = job.TemplateNo,
                            DocumentNo = job.DocumentNo,
                            EmailAddress = email,
                            StatusId = (int)DeliveryStatus.QueuedAtEmailProvider,
                            EmailTemplateId = 0,
                            Message = result.Message,
                            DateSent = ZonedDateTimeHelper.Now
                        };
                        // New row for the first send to this address. It uses the delivery-report
                        // repository's own save, separate from the job save above.
                        emailDeliveryReportRepository.Add(emailDeliveryReport);
                        await emailDeliveryReportRepository.SaveChangesAsync();
                    }
                }
                else
                {
                    // A rejected send marks the whole job Failed, even if earlier addresses in the
                    // same loop succeeded.
                    job.EmailStatusId = (int)DeliveryStatus.Failed;
                    jobTaskDetailRepository.Update(job);
                    await jobTaskDetailRepository.SaveChangesAsync();

                    if (existingReport != null)
                    {
                        await emailDeliveryReportRepository.UpdateEmailStatusReport(job.EtaxNo, job.DocumentNo, email, DeliveryStatus.Failed, "");
                    }
                    else
                    {
                        var emailDeliveryReport = new EmailDeliveryReport
                        {
                            EtaxNo = job.EtaxNo,
                            CompanyCode = job.CompanyCode,
                            ProductCode = job.ProductCode,
                            TemplateNo = job.TemplateNo,
                            DocumentNo = job.DocumentNo,
                            EmailAddress = email,
                            StatusId = (int)DeliveryStatus.Failed,
                            EmailTemplateId = 0,
                            Message = result.Message,
                            SendCount = 1,
                            DateSent = ZonedDateTimeHelper.Now
                        };
                        emailDeliveryReportRepository.Add(emailDeliveryReport);
                        await emailDeliveryReportRepository.SaveChangesAsync();
                    }

                    // The failure timeline entry is written after the report row, with the
                    // provider's message as its description.
                    await jobTaskDetailHistoryService.InsertTimelineAsync(eTaxNo, documentNo, job.DocumentType,
                        job.CompanyCode, EventHistoryType.SendFailedEbounce, data: email, description: result.Message);
                    return false;
                }
                // Reached only after a successful send has been fully recorded.
                return true;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddObject(job, "JobTaskDetail")
                    .AddObject(result, "SendEmailResult")
                    .AddObject(existingReport, "GetReportByETaxNoAndDocumentNo")
                    .AddTags("JobTaskDetailEmailDelivery")
                    .Submit();
                // Recording errors are reported with the job, the result and any existing report,
                // and count as a failed send for the caller.
                return false;
            }
        }

        /// <summary>
        /// Maps a DocumentType name to the code used to pick template settings and resolve
        /// templates. The codes T01 to T06 map to themselves, and any other value, null included,
        /// falls back to the same code as "TaxInvoice".
        /// </summary>
        private string GetDocumentCodeFromDocumentType(string documentType)
        {
            return documentType switch
            {
                "Invoice" => "380",
                "DebitNote" => "80",
                "CreditNote" => "81",
                "Receipt" => "T01",
                "TaxInvoice" => "388",
                "InvoiceAndTaxInvoice" => "T02",
                "ReceiptAndTaxInvoice" => "T03",
                "DeliveryOrderAndTaxInvoice" => "T04",
                "AbbreviatedTaxInvoice" => "T05",
                "ReceiptAbbreviatedTaxInvoice" => "T06",
                "T01" => "T01",
                "T02" => "T02",
                "T03" => "T03",
                "T04" => "T04",
                "T05" => "T05",
                "T06" => "T06",
                _ => "388"
            };
        }

        /// <summary>
        /// SellerTaxNo must have at least 13 characters, or Substring throws
        /// ArgumentOutOfRangeException. Any characters after the first 13 play no part in the
        /// lookup.
        /// </summary>
        private async Task<CompanyProfile> GetCompanyProfileWithTemplateAsync(JobTaskDetail job)
        {
            var taxId = job.SellerTaxNo.Substring(0, 13);
            return await companyProfileRepository.GetbyTaxId(taxId);
        }

        /// <summary>
        /// Picks a template id for a document. It is ET001 when no company profile exists, when no
        /// setting is stored or when anything throws; otherwise it is "ET" plus the setting's
        /// TemplateId padded to three digits. language is only used in the error log.
        /// </summary>
        private async Task<EmailTemplateDetailResponseViewModel> GetEmailTemplateForDocument(JobTaskDetail job, string documentType, string language = "TH")
        {            
            try
            {
                var companyProfile = await GetCompanyProfileWithTemplateAsync(job);
                if (companyProfile == null)
                {
                    // Without a profile there is nothing to look up settings by, so the default
                    // template is fetched directly.
                    return await emailTemplateService.GetEmailTemplateDetailByTemplateIdAsync("ET001");
                }

                var documentCode = GetDocumentCodeFromDocumentType(documentType);
                EmailTemplateSetting? templateSetting = null;
                
                // This inner try keeps a failing settings lookup from discarding the profile. The
                // error is logged and the default id below is used.
                try
                {
                    templateSetting = await emailTemplateSettingRepository.GetByCompanyProfileIdAndDocumentCodeAsync(
                        companyProfile.CompanyProfileId.ToString(), documentCode);
                }
                catch (Exception ex)
                {
                    ex.ToExceptionless()
                        .AddTags("JobTaskDetailService", "GetEmailTemplateForDocument", "EmailTemplateSettingRepository", "Error")
                        .SetProperty("CompanyProfileId", companyProfile.CompanyProfileId)
                        .SetProperty("DocumentCode", documentCode)
                        .Submit();
                }

                string templateId = "ET001";
                if (templateSetting != null)
                {
                    // D3 pads to three digits, so TemplateId 7 gives ET007. Ids above 999 keep all
                    // their digits, so 1234 gives ET1234.
                    templateId = $"ET{templateSetting.TemplateId:D3}";
                }

                return await emailTemplateService.GetEmailTemplateDetailByTemplateIdAsync(templateId);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("JobTaskDetailService", "GetEmailTemplateForDocument", "Error")
                    .SetProperty("CompanyCode", job.CompanyCode)
                    .SetProperty("DocumentType", documentType)
                    .SetProperty("Language", language)
                    .Submit();

                // This fallback fetch sits outside any try, so an exception here does reach the
                // caller.
                return await emailTemplateService.GetEmailTemplateDetailByTemplateIdAsync("ET001");
            }
        }

        /// <summary>
        /// Turns a template into HTML for one language id, falling back to the first content when
        /// no language matches. Ready HTML in an HTMLContent property is preferred when it is
        /// present and non-empty. Otherwise RawContent is treated as MJML and goes through
        /// substitution, preprocessing and rendering. Any error, including missing content, is
        /// logged and replaced by GenerateFallbackHtml.
        /// </summary>
        private string ProcessMjmlTemplate(EmailTemplateDetailResponseViewModel template, int languageId = 0, Dictionary<string, string>? templateData = null)
        {
            try
            {
                var content = template.Contents?.FirstOrDefault(c => c.LanguageId == languageId) ?? template.Contents?.FirstOrDefault();

                if (content == null)
                {
                    throw new InvalidOperationException("No template content found");
                }

                // Looked up by reflection, so a content type with no HTMLContent property goes
                // straight to rendering RawContent as MJML.
                var htmlProperty = content.GetType().GetProperty("HTMLContent");
                if (htmlProperty != null)
                {
                    var existingHtml = htmlProperty.GetValue(content) as string;
                    if (!string.IsNullOrEmpty(existingHtml))
                    {
                        var processedHtml = existingHtml;
                        if (templateData != null)
                        {
                            // Only placeholder substitution is applied. Stored HTML never passes
                            // through the MJML renderer or the whitespace preprocessing.
                            processedHtml = ReplaceTemplateVariables(processedHtml, templateData);
                        }
                        return processedHtml;
                    }
                }

                // This throw and the others below are caught by this method's own catch, which
                // turns them into the fallback body.
                if (string.IsNullOrEmpty(content.RawContent))
                {
                    throw new InvalidOperationException("No MJML or HTML content found in template");
                }

                var mjmlContent = content.RawContent;
                if (templateData != null)
                {
                    mjmlContent = ReplaceTemplateVariables(mjmlContent, templateData);
                }

                // Preprocessing runs after substitution, so whitespace inside substituted values,
                // such as the multi-line passwordSection, is collapsed as well.
                mjmlContent = PreprocessMjmlTemplate(mjmlContent);

                var result = mjmlRenderer.Render(mjmlContent);

                // Renderer errors are thrown so the catch returns the fallback body rather than
                // HTML that was only partly rendered.
                if (result.Errors?.Any() == true)
                {
                    throw new InvalidOperationException($"MJML rendering failed: {string.Join(", ", result.Errors)}");
                }

                return result.Html;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("JobTaskDetailService", "ProcessMjmlTemplate", "Error")
                    .SetProperty("LanguageId", languageId)
                    .Submit();

                return GenerateFallbackHtml(templateData);
            }
        }

        /// <summary>
        /// Renders a resolved EmailTemplateContent for SendDocumentToBuyer by substituting
        /// placeholders, preprocessing and then rendering, with no HTML shortcut. A null template,
        /// empty MJML or renderer errors all end in GenerateFallbackHtml, so callers get a body
        /// rather than an exception.
        /// </summary>
        private string ProcessMjmlTemplateContent(EmailTemplateContent templateContent, Dictionary<string, string>? templateData = null)
        {
            try
            {
                // Checking for null here keeps the ?. accesses in the catch from being the only
                // guard, and routes a missing template to the fallback.
                if (templateContent == null || string.IsNullOrEmpty(templateContent.MJMLContent))
                {
                    throw new InvalidOperationException("No template content found");
                }

                var processedContent = templateContent.MJMLContent;
                if (templateData != null)
                {
                    processedContent = ReplaceTemplateVariables(processedContent, templateData);
                }

                // Same order as ProcessMjmlTemplate: substitution first, then whitespace
                // collapsing.
                processedContent = PreprocessMjmlTemplate(processedContent);

                var result = mjmlRenderer.Render(processedContent);

                if (result.Errors?.Any() == true)
                {
                    throw new InvalidOperationException($"MJML rendering failed: {string.Join(", ", result.Errors)}");
                }

                return result.Html;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("JobTaskDetailService", "ProcessMjmlTemplateContent", "Error")
                    .SetProperty("DisplayTemplateId", templateContent?.DisplayTemplateId)
                    .SetProperty("LanguageCode", templateContent?.LanguageCode)
                    .Submit();

                return GenerateFallbackHtml(templateData);
            }
        }

        /// <summary>
        /// Prepares MJML for the renderer in three steps. First, every mj-html-attributes block is
        /// removed; the non-greedy match with Singleline lets each block span lines while still
        /// being matched on its own. Second, every run of whitespace, newlines included, becomes
        /// one space. Third, the space before a closing '&gt;' is dropped. For example,
        /// '&lt;mj-text  \n  align="left" &gt;' becomes '&lt;mj-text align="left"&gt;'.
        /// </summary>
        private string PreprocessMjmlTemplate(string mjmlContent)
        {

            var pattern = @"<mj-html-attributes>.*?</mj-html-attributes>";            

            mjmlContent = Regex.Replace(mjmlContent, pattern, "", RegexOptions.Singleline);

            mjmlContent = Regex.Replace(mjmlContent, @"\s+", " ");

            // This replacement also applies to text between tags, so "a > b" becomes "a> b".
            mjmlContent = mjmlContent.Replace(" >", ">");

            return mjmlContent;
        }

        /// <summary>
        /// Builds a minimal Thai-language notice from four keys of the data dictionary, each with a
        /// default when the key is missing. When templateData itself is null, every value is null
        /// and prints as empty text.
        /// </summary>
        private string GenerateFallbackHtml(Dictionary<string, string>? templateData)
        {
            var customerName = templateData?.GetValueOrDefault("customerName", "Customer");
            var companyName = templateData?.GetValueOrDefault("companyName", "Company");
            var documentType = templateData?.GetValueOrDefault("documentType", "Document");
            var documentNumber = templateData?.GetValueOrDefault("documentNumber", "N/A");

            return $@"
            <html>
                <head><title>Document Notification</title></head>
                <body>
                    <div style='font-family: Arial, sans-serif; max-width: 600px; margin: 0 auto; padding: 20px;'>
                        <h2>เรียน {customerName}</h2>
                        <p>ทางบริษัท {companyName} ได้ส่ง{documentType} หมายเลข {documentNumber} ให้ท่านแล้ว</p>
                        <p>กรุณาตรวจสอบเอกสารในระบบ</p>
                        <p>ขอบคุณครับ</p>
                    </div>
                </body>
            </html>";
        }

        /// <summary>
        /// Replaces each {{key}} placeholder with its value, and a null value with empty text.
        /// Matching is exact and case-sensitive, so "{{ key }}" with spaces is left as it is. Keys
        /// are applied one after another in enumeration order, so a value that itself contains a
        /// later key's placeholder is replaced as well. Null or empty content, or null data, is
        /// returned unchanged.
        /// </summary>
        private static string ReplaceTemplateVariables(string content, Dictionary<string, string> templateData)
        {
            if (string.IsNullOrEmpty(content) || templateData == null)
                return content;

            var result = content;

            foreach (var kvp in templateData)
            {
                // In the interpolated string, each doubled brace yields one literal brace. For the
                // key "subject", the pattern becomes "{{subject}}".
                result = result.Replace($"{{{{{kvp.Key}}}}}", kvp.Value ?? "");
            }

            return result;
        }

        /// <summary>
        /// Fetches one grid page, then marks each row IsFileExpired when its DateCreated falls
        /// before the company's display-limit date. The comparison is strict, so a row created
        /// exactly at the limit is not marked expired.
        /// </summary>
        public async Task<MuiDataGridResponse<JobTaskDetailSummaryDto>> GetJobTaskDetailSummaryAsync(string companyCode, MuiDataGridQueryOption query)
        {
            var dateLimit = await companyRepository.GetDayRecordDisplayLimitAsync(companyCode);
            var result = await jobTaskDetailRepository.GetJobTaskDetailSummaryAsync(companyCode, query);

            // Rows are changed in place on the returned page object before it is handed back.
            result.Result.ForEach(it =>
            {
                it.IsFileExpired = it.DateCreated < dateLimit;
            });

            return result;
        }

        public async Task<List<TextValue>> GetJobTaskDetailCreatedByDropdownItemsAsync(string companyCode, MuiDataGridQueryOption adapterRequest)
        {
            // Straight pass-through to the repository; this method adds no filtering or shaping.
            return await jobTaskDetailRepository.GetJobTaskDetailCreatedByDropdownItemsAsync(companyCode, adapterRequest);
        }

        public async Task<List<TextValue>> GetJobTaskDetailSellerNameDropdownItemsAsync(string companyCode, MuiDataGridQueryOption adapterRequest)
        {
            // Straight pass-through to the repository, scoped by companyCode.
            return await jobTaskDetailRepository.GetJobTaskDetailSellerNameDropdownItemsAsync(companyCode, adapterRequest);
        }

        public async Task<List<TextValue>> GetJobTaskDetailDocumentTypeDropdownItemsAsync(string companyCode, MuiDataGridQueryOption adapterRequest)
        {
            // Straight pass-through to the repository, scoped by companyCode.
            return await jobTaskDetailRepository.GetJobTaskDetailDocumentTypeDropdownItemsAsync(companyCode, adapterRequest);
        }

        /// <summary>
        /// Cancels one job belonging to the current user's company. A job can only be cancelled if
        /// it is found for that company and has no RdstatusId. On success, the status, modifier and
        /// time are saved, and then the timeline entry, the report-date event and the buyer
        /// cancellation email follow in that order. The reason is null on success.
        /// </summary>
        public async Task<(bool success, string reason)> CancelledAsync(string eTaxNo, string documentNo)
        {
            // A null systemUser means there is no user context, so no lookup is attempted.
            if (systemUser == null)
            {
                return (false, "user not found");
            }

            var companyCode = systemUser.CompanyCode;
            var detail = await jobTaskDetailRepository.GetByKey(eTaxNo, documentNo, companyCode);
            // A job with RdstatusId set gets the same "job not found" answer as a job that does
            // not exist, so callers cannot tell the two apart.
            if (detail == null || detail.RdstatusId != null)
            {
                return (false, "job not found");
            }

            detail.StatusId = (int)JobStatus.Canceled;
            detail.DateModified = ZonedDateTimeHelper.Now;
            detail.ModifiedBy = systemUser.UserId;
            jobTaskDetailRepository.Update(detail);
            // Saved before any notification, so the cancellation stays in place even if a later
            // step throws. Such an exception is not caught here and reaches the caller.
            await jobTaskDetailRepository.SaveChangesAsync();

            await jobTaskDetailHistoryService.InsertTimelineAsync(detail.EtaxNo, detail.DocumentNo, detail.DocumentType,
                detail.CompanyCode, EventHistoryType.SendCancelled, UserHistoryType.System);

            // The event carries the company code of the current user and the job's eTaxNo.
            await eventBus.PublishAsync(new UpdateReportDateDocumentEvent(systemUser.CompanyCode, detail.EtaxNo));

            // Awaited inline, so the caller waits for every cancellation email. Failed sends are
            // only logged and do not change the result.
            await SendEmailCancelAsync(detail);

            return (true, null);
        }

        /// <summary>
        /// Sends the cancellation notice to each of the job's stored addresses in the buyer
        /// customer's language. It returns without sending when there is no user context, when no
        /// customer record exists for the buyer's tax number in the user's company, or when
        /// GenerateData declines. Outcomes are not written to delivery reports or to the timeline.
        /// </summary>
        private async Task SendEmailCancelAsync(JobTaskDetail? jobTaskDetail)
        {
            if (systemUser == null)
            {
                return;
            }

            // The customer is looked up by the buyer's tax number together with the signed-in
            // user's company code, not the job's own CompanyCode.
            var customer = await customerRepository.GetByKey(jobTaskDetail.BuyerTaxNo, systemUser.CompanyCode);
            if (customer == null)
            {
                return;
            }

            // Only a customer LanguageCode of th-TH selects Thai; every other value, null
            // included, uses English.
            var language = customer.LanguageCode == "th-TH" ? "th-TH" : "en-GB";
            var templateFileName = language == "th-TH" ? "emailCancelDocumentTH.html" : "emailCancelDocumentEn.html";
            var templateFilePath = Path.Combine(appSettings.TemplatePath, templateFileName);
            // The CancelDocument set gives the subject and the cancel placeholders. It is null
            // under the same auto-send conditions as the document email.
            var data = await GenerateData(jobTaskDetail, EmailSendType.CancelDocument, language);
            
            if (data == null)
            {
                return;
            }
            // Split exactly as in SendDocumentToBuyer: blank parts are dropped and each address is
            // trimmed.
            var emails = jobTaskDetail.EmailAddress1.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => s.Trim()).ToList();

            var sender = data.GetValueOrDefault("sender") ?? "notification@mailer.example";
            var subject = data.GetValueOrDefault("subject");
            var senderName = data.GetValueOrDefault("senderName");


            foreach (var email in emails)
            {
                // Unlike SendDocumentToBuyer, the reply address and callback URL are null here.
                // Each address is still tried after an earlier one fails.
                var result = await emailService.SendNotificationFromHtmlTemplate(data, templateFilePath, 
                    email, subject, null, null, sender, null, senderName);
                // Only the result's IsSuccess is checked. A failure is logged with the data, the
                // job and the full response, and the loop moves on.
                if (!result.IsSuccess)
                {
                    ExceptionlessClient.Default
                          .CreateLog("SendEmailCancelAsync failed", Exceptionless.Logging.LogLevel.Error)
                          .AddObject(data, "data")
                          .AddObject(jobTaskDetail, "JobTaskDetail")
                          .AddObject(result, "Result") // Capture full response object
                          .AddTags("JobTaskDetailEmailDelivery")
                          .Submit();
                }
            }
        }


        /// <summary>
        /// Applies a provider delivery callback for one recipient. Delivered maps to Delivered, and
        /// HardBounce or Discarded map to Failed. Every other status code returns without changing
        /// anything. The job status is saved first, then the recipient's report row is updated or
        /// inserted, then a webhook event for Delivered or a timeline entry for Failed follows.
        /// </summary>
        public async Task UpdateStatusEmailCallbackAsync(string eTaxNo, string documentNo, RabbitMailCallback callback)
        {
            var jobTaskDetail = await jobTaskDetailRepository.GetByKey(eTaxNo, documentNo);
            if (jobTaskDetail == null)
            {
                return;
            }

            // Without a recipient address there is no report row to match, so the callback is
            // logged as a warning to both Exceptionless and the logger and is then ignored.
            if (callback.Data == null || string.IsNullOrWhiteSpace(callback.Data.RecipientEmail))
            {
                ExceptionlessClient.Default
                     .CreateLog("RabbitMail callback missing data", Exceptionless.Logging.LogLevel.Warn)
                     .AddObject(callback, "callback")
                     .AddObject(eTaxNo, "eTaxNo")
                     .AddObject(documentNo, "documentNo")
                     .Submit();
                _logger.LogWarning("RabbitMail callback missing data etaxNo: {0}, documentNo: {1}", eTaxNo, documentNo);
                return;
            }

            _logger.LogInformation($"RabbitMail callback received etaxNo: {eTaxNo}, documentNo: {documentNo}, status: {callback.StatusCode}, message: {callback.ErrorMessage}");

            var email = callback.Data.RecipientEmail;
            var status = DeliveryStatus.QueuedAtEmailProvider;
            if (callback.StatusCode == RabbitMailStatus.Delivered)
            {
                status = DeliveryStatus.Delivered;
            }
            else if (callback.StatusCode == RabbitMailStatus.HardBounce || callback.StatusCode == RabbitMailStatus.Discarded)
            {
                status = DeliveryStatus.Failed;
            }
            else
            {
                // Other statuses reported by the provider leave the job and the report exactly as
                // they were.
                return;
            }

            // The job-level status follows the latest handled callback for any recipient. With two
            // addresses, a Delivered followed by a HardBounce leaves the job Failed, and the
            // reverse order leaves it Delivered.
            jobTaskDetail.EmailStatusId = (int)status;
            await jobTaskDetailRepository.SaveChangesAsync();


            var existingReport = await emailDeliveryReportRepository.GetReportByETaxNoAndDocumentNo(eTaxNo, documentNo, email);

            // The provider's error text is passed on only for HardBounce and Discarded; a
            // Delivered callback passes null as the reason.
            string? failureReason = callback.StatusCode == RabbitMailStatus.HardBounce
                       || callback.StatusCode == RabbitMailStatus.Discarded ? callback.ErrorMessage : null;

            if (existingReport != null)
            {
                await emailDeliveryReportRepository.UpdateEmailStatusReport(eTaxNo, documentNo, email, status, failureReason);
            }
            else
            {
                // No row exists for this address yet, so one is created with the callback's
                // status. Its Message follows the same rule as failureReason.
                var emailDeliveryReport = new EmailDeliveryReport
                {
                    EtaxNo = eTaxNo,
                    CompanyCode = jobTaskDetail.CompanyCode,
                    ProductCode = jobTaskDetail.ProductCode,
                    TemplateNo = jobTaskDetail.TemplateNo,
                    DocumentNo = jobTaskDetail.DocumentNo,
                    EmailAddress = email,
                    StatusId = (int)status,
                    EmailTemplateId = 0,
                    Message = (callback.StatusCode == RabbitMailStatus.HardBounce
                           || callback.StatusCode == RabbitMailStatus.Discarded ? callback.ErrorMessage : null),
                    DateSent = ZonedDateTimeHelper.Now
                };
                emailDeliveryReportRepository.Add(emailDeliveryReport);
                await emailDeliveryReportRepository.SaveChangesAsync();
            }

            if (status == DeliveryStatus.Delivered)
            {
                // Only Delivered raises a webhook event. Failures go to the timeline below
                // instead.
                await eventBus.PublishAsync(new WebhookNotificationEvent(
                    jobTaskDetail.EtaxNo,
                    jobTaskDetail.DocumentNo,
                    jobTaskDetail.CompanyCode,
                    WebhookEventType.InvoiceDelivered), true);
            }

            if (status == DeliveryStatus.Failed)
            {
                // Adds the same SendFailedEbounce entry, with the address as data, that
                // HandleEmailResult writes when the send itself is rejected.
                await jobTaskDetailHistoryService.InsertTimelineAsync(eTaxNo, documentNo, jobTaskDetail.DocumentType,
                    jobTaskDetail.CompanyCode, EventHistoryType.SendFailedEbounce, UserHistoryType.System, email);
            }
        }


        /// <summary>
        /// Builds the placeholder dictionary for the buyer emails, or returns null when no email
        /// should go out. SendPdfDocument gets the full key set, including subject, password
        /// section and reply and sender details. CancelDocument gets a smaller set, and any other
        /// send type gives null. Keys match the {{key}} placeholders used by
        /// ReplaceTemplateVariables.
        /// </summary>
        private async Task<Dictionary<string, string>> GenerateData(JobTaskDetail job, EmailSendType sendType, string language = "en-GB")
        {
            var company = await companyRepository.GetByCompanyCode(job.CompanyCode);
            // Same first-13-character rule as GetCompanyProfileWithTemplateAsync, so SellerTaxNo
            // must have at least 13 characters.
            var companyProfile = await companyProfileRepository.GetbyTaxId(job.SellerTaxNo.Substring(0, 13));
            var product = await productRepository.GetProductDetailByCompany(job.ProductCode, job.CompanyCode);
            // To continue, the profile and product must both exist, IsAutoSendMail must be true
            // (null counts as false) and EmailTemplateId must not be above zero. For example, an
            // EmailTemplateId of 0 continues while 5 returns null.
            if (companyProfile != null && product != null && product.IsAutoSendMail.GetValueOrDefault() && !(product.EmailTemplateId > 0))
            {
            }
            else
            {
                return null;
            }

            // Read on every call from the configuration repository, not cached.
            var urlApi = await configurationRepository.GetValueByIdAsync(ConfigType.WebApiUrl);
            var webUrl = await configurationRepository.GetValueByIdAsync(ConfigType.WebUrl);
            // The platform logo is a fixed path under the configured web URL.
            var valdaRiaLogo = webUrl + "/images/logo/valdaria-powered-by.png";
            // The profile is mapped with Mapster to the view model the logo service takes. An
            // empty result is replaced below with a placeholder image under the web URL.
            var customerLogo = await logoService.GetLogoBase64ByCompanyProfile(companyProfile.Adapt<CompanyProfileViewModel>());
            var documentType = job.DocumentType;
            // Thai or English document name from DocumentTypeHelper. Only th-TH selects Thai.
            var documentName = language == "th-TH" 
                ? DocumentTypeHelper.GetThaiDocumentNameByType(documentType)
                : DocumentTypeHelper.GetDocumentNameByType(documentType);

            if (string.IsNullOrEmpty(customerLogo))
            {
                customerLogo = webUrl + "/images/rectangleLOGO.png";
            }

            // URL-encoded so the number can sit in a URL path. For example, "INV/001" becomes
            // "INV%2F001". Templates receive this encoded form as documentNo.
            var documentNo = WebUtility.UrlEncode(job.DocumentNo);

            // A custom sender is built only when the custom domain is active and both
            // CustomSenderName and CustomDomain are set, with CustomName as the part before "@".
            // Otherwise sender is null and each caller uses its fallback address.
            var sender = (companyProfile.IsActiveCustomDomain == true && !string.IsNullOrEmpty(companyProfile.CustomSenderName) && !string.IsNullOrEmpty(companyProfile.CustomDomain)) 
                ? companyProfile.CustomName + "@" + companyProfile.CustomDomain : null;

            if (sendType == EmailSendType.SendPdfDocument)
            {
                var passwordHint = string.Empty;
                // The subject starts with the profile's company name, with no fallback to the
                // company record.
                var subject = language == "th-TH" 
                    ? companyProfile.CompanyName + ": ดาวน์โหลด" + documentName + "ของคุณได้ที่นี่"
                    : companyProfile.CompanyName + ": Download " + documentName + " now.";

                // The password hint depends on the buyer's tax number. A number longer than 13
                // characters gets the company tax ID hint. A number of 13 characters or fewer gets
                // the passport hint when TaxIdSchemeId is CCPT, and the national ID hint
                // otherwise. With IsSendPdfPassword off, the hint stays empty.
                if (companyProfile.IsSendPdfPassword)
                {
                    if (job.BuyerTaxNo.Length > 13)
                    {
                        passwordHint = language == "th-TH" ? "เลขประจำตัวผู้เสียภาษีของคุณ" : "your company tax ID.";
                    }
                    else if (job.BuyerTaxNo.Length <= 13)
                    {
                        if (job.TaxIdSchemeId == "CCPT")
                        {
                            passwordHint = language == "th-TH" ? "เลขบัตรประจำตัวพาสปอร์ตของคุณ" : "your Passport ID.";
                        }
                        else
                        {
                            passwordHint = language == "th-TH" ? "เลขบัตรประจำตัวประชาชนของคุณ 4 ตัวสุดท้าย" : "your last 4 digits of Thai National ID Card no.";
                        }
                    }
                }

                // The password block is only inserted when a hint exists; otherwise its
                // placeholder is replaced with empty text. Because it spans several lines, it is
                // collapsed to single spaces on the MJML route.
                var passwordSection = string.IsNullOrEmpty(passwordHint) ? "" : $@"
                <table
                  role=""presentation""
                  cellpadding=""0""
                  cellspacing=""0""
                  width=""425px""
                  align=""center""
                  style=""margin: 32px auto; background-color: #ececf1""
                >
                  <tr>
                    <td style=""height: 1px; border: 0""></td>
                  </tr>
                </table>

                <table
                  role=""presentation""
                  cellpadding=""0""
                  cellspacing=""0""
                  width=""100%""
                >
                  <tr>
                    <td>
                      <div style=""margin: auto"">
                        <p style=""margin: 0"" class=""go5-text"">
                          {(language == "th-TH" ? "รหัสผ่านในการเปิดไฟล์" : "The password to access the file is")}
                        </p>
                        <p style=""margin: 0"" class=""go5-text"">
                          {passwordHint}
                        </p>
                      </div>
                    </td>
                  </tr>
                </table>";

                // companyName prefers the profile's name and falls back to the company record.
                // themeColor defaults to a fixed colour when unset. subDomain and urlApi carry the
                // same value.
                return new Dictionary<string, string>
                {
                    { "customerLogo", customerLogo },
                    { "customerName", job.BuyerName },
                    { "companyName", companyProfile.CompanyName ?? company.CompanyName },
                    { "documentType", documentName },
                    { "valdaRiaLogo", valdaRiaLogo },
                    { "themeColor", companyProfile.ThemeColor ?? "#E91E26" },
                    { "eTaxNo", job.EtaxNo },
                    { "documentNo", documentNo },
                    { "subDomain", urlApi },
                    { "passwordHint", passwordHint },
                    { "passwordSection", passwordSection },
                    { "subject", subject },
                    { "sender", sender },
                    { "urlApi", urlApi },
                    { "replyEmail", companyProfile.ReplyEmail },
                    { "senderName", companyProfile.CustomSenderName }
                };
            }
            else if (sendType == EmailSendType.CancelDocument)
            {
                // The cancel subject uses the raw document number, while the dictionary's
                // documentNo holds the URL-encoded one.
                var subject = language == "th-TH" 
                    ? $"{companyProfile.CompanyName}: เอกสาร{documentName} หมายเลข {job.DocumentNo} ถูกยกเลิกแล้ว"
                    : $"{companyProfile.CompanyName}: {documentName} no. {job.DocumentNo} has been cancelled.";

                return new Dictionary<string, string>
                {
                    { "customerLogo", customerLogo },
                    { "customerName", job.BuyerName },
                    { "documentType", documentName },
                    { "documentNo", documentNo },
                    { "valdaRiaLogo", valdaRiaLogo },
                    { "subject", subject },
                    { "sender", sender },
                    { "senderName", companyProfile.CustomSenderName }
                };
            }
            // Reached only for send types other than the two handled above.
            return null;
        }

        /// <summary>
        /// Renders caller-supplied MJML to HTML with the same preprocessing as the send routes, but
        /// without placeholder substitution. Unlike those routes, errors are logged and rethrown:
        /// empty input raises ArgumentException and renderer errors raise
        /// InvalidOperationException. The database step runs only when saveToDatabase is true and
        /// templateId is non-empty; its own errors are logged there and do not fail this call.
        /// </summary>
        public async Task<string> CompileMjmlToHtmlAsync(string mjmlContent, bool saveToDatabase = false, string? templateId = null, int languageId = 0)
        {
            try
            {
                if (string.IsNullOrEmpty(mjmlContent))
                {
                    throw new ArgumentException("MJML content cannot be null or empty", nameof(mjmlContent));
                }

                var processedMjml = PreprocessMjmlTemplate(mjmlContent);
                var result = mjmlRenderer.Render(processedMjml);

                if (result.Errors?.Any() == true)
                {
                    throw new InvalidOperationException($"MJML rendering failed: {string.Join(", ", result.Errors)}");
                }

                var compiledHtml = result.Html;

                // Both conditions are needed, so asking to save without a templateId simply
                // returns the HTML.
                if (saveToDatabase && !string.IsNullOrEmpty(templateId))
                {
                    await SaveCompiledHtmlToDatabase(templateId, languageId, compiledHtml);
                }

                return compiledHtml;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("JobTaskDetailService", "CompileMjmlToHtml", "Error")
                    .SetProperty("TemplateId", templateId)
                    .SetProperty("LanguageId", languageId)
                    .Submit();
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Looks up the template and the content for this exact language id, with no fallback to
        /// another language, then logs the compiled HTML's length. A missing template or content is
        /// thrown and caught inside this method, so it is only logged.
        /// </summary>
        private async Task SaveCompiledHtmlToDatabase(string templateId, int languageId, string compiledHtml)
        {
            try
            {
                var template = await emailTemplateService.GetEmailTemplateDetailByTemplateIdAsync(templateId);
                if (template == null)
                {
                    throw new InvalidOperationException($"Template {templateId} not found");
                }

                // Here, unlike ProcessMjmlTemplate, a non-matching language id is treated as not
                // found.
                var content = template.Contents?.FirstOrDefault(c => c.LanguageId == languageId);
                if (content == null)
                {
                    throw new InvalidOperationException($"Content for template {templateId} and language {languageId} not found");
                }

                ExceptionlessClient.Default
                    .CreateLog("MJML compiled successfully", Exceptionless.Logging.LogLevel.Info)
                    .SetProperty("TemplateId", templateId)
                    .SetProperty("LanguageId", languageId)
                    .SetProperty("HtmlLength", compiledHtml.Length)
                    .AddTags("JobTaskDetailService", "CompileMjmlToHtml", "Success")
                    .Submit();
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("JobTaskDetailService", "SaveCompiledHtmlToDatabase", "Error")
                    .SetProperty("TemplateId", templateId)
                    .SetProperty("LanguageId", languageId)
                    .Submit();
            }
        }

        public Task<List<string>> CompileAllMjmlTemplatesAsync()
        {
            try
            {
                var results = new List<string>();

                ExceptionlessClient.Default
                    .CreateLog("CompileAllMjmlTemplates called", Exceptionless.Logging.LogLevel.Info)
                    .AddTags("JobTaskDetailService", "CompileAllMjmlTemplates")
                    .Submit();

                return Task.FromResult(results);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless()
                    .AddTags("JobTaskDetailService", "CompileAllMjmlTemplates", "Error")
                    .Submit();
                throw;
            }
        }

        public async Task<List<JobTaskDetail>> GetJobTaskDetailsByEtaxNoAsync(string etaxNo, bool isGenerated)
        {
            // Straight pass-through to the repository.
            return await jobTaskDetailRepository.GetJobTaskDetailsByEtaxNoAsync(etaxNo, isGenerated);
        }

        public async Task<int> UpdateJobTaskDetailsByDocuments(string etaxNo, List<string> documents)
        {
            // Straight pass-through; the returned count comes from the repository.
            return await jobTaskDetailRepository.UpdateJobTaskDetailsByDocuments(etaxNo, documents);
        }

        public async Task<int> UpdateRDStatusAsync(string etaxNo, string documentNo, TransferRdStatus? status)
        {
            // Straight pass-through; a null status is handed on to the repository as it is.
            return await jobTaskDetailRepository.UpdateRDStatusAsync(etaxNo, documentNo, status);
        }

        public async Task<JobTaskDetail?> GetJobTaskDetailAsync(string valdariaNo, string documentNo)
        {
            // valdariaNo is passed as the first key of the repository lookup, alongside
            // documentNo.
            return await jobTaskDetailRepository.GetByTaskEtaxNoAndDocumentNo(valdariaNo, documentNo);
        }

        /// <summary>
        /// Applies one status to a batch of jobs and announces each change on the event bus. This
        /// method makes no repository save call; only the passed objects are changed.
        /// </summary>
        public async Task UpdateStatusTaskDetails(List<JobTaskDetail> details, JobStatus status, string? errorMessage = null)
        {
            // One timestamp for the whole batch, so every job and event carries the same modified
            // time.
            var now = ZonedDateTimeHelper.Now;
            foreach (var item in details)
            {
                // Jobs already at RejectedByRd, or any status numbered above it, are left
                // untouched and publish no events.
                if (item.StatusId < Convert.ToInt32(JobStatus.RejectedByRd))
                {
                    item.StatusId = Convert.ToInt32(status);
                    item.DateModified = now;
                    item.ModifiedBy = systemName;
                    if (errorMessage != null)
                    {
                        if (item.ErrorMessage == null)
                        {
                            item.ErrorMessage = errorMessage;
                        }
                        else
                        {
                            // A new message is appended directly to the earlier one with no
                            // separator, so "A" followed by "B" gives "AB".
                            item.ErrorMessage += errorMessage;
                        }
                    } else if (status == JobStatus.Completed) {
                        // DateCompleted is set only for a Completed call with no errorMessage. A
                        // Completed call that carries a message leaves it unset.
                        item.DateCompleted = now;
                    }

                    // Published for every updated job, before any stats event, with the batch time
                    // and the message passed in.
                    await eventBus.PublishAsync(new UpdateJobTaskDetailStatusEvent(item, now, errorMessage));

                    // RejectedByRd and the statuses above it other than Completed count as failures
                    // in the stats event; statuses below RejectedByRd publish no stats event.
                    if (status >= JobStatus.RejectedByRd && status != JobStatus.Completed)
                    {
                        await eventBus.PublishAsync(new UpdateJobTaskStatEvent(item.EtaxNo, false));
                    }
                    else if (status == JobStatus.Completed)
                    {
                        // Completed counts as a success in the stats event and also raises the
                        // InvoiceGenerated webhook event.
                        await eventBus.PublishAsync(new UpdateJobTaskStatEvent(item.EtaxNo, true));

                        await eventBus.PublishAsync(new WebhookNotificationEvent(
                            item.EtaxNo,
                            item.DocumentNo,
                            item.CompanyCode,
                            WebhookEventType.InvoiceGenerated), true);
                    }
                }
            }
        }
    }
}
