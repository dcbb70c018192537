/*
 * Serves an email delivery report feature for companies. It passes report queries through to
 * repositories, checks a company's custom sender domain against expected DNS records, emails
 * failed-delivery summaries to alert addresses, and builds an Excel export. DNS checks go from the
 * public entry points to CreateDnsCustomRecordModel, which builds seven expected records, then to
 * FetchAndVerifyDnsRecordsAsync. That method queries each record with the shared DNS client, and a
 * verifier for the record's type fills in Value and IsVerified on the record in place.
 * ManageDnsCustomRecordsAsync saves a verified domain and registers it with the email service,
 * while CheckDnsCustomRecordsAsync rechecks stored domains and clears the flag on those that fail.
 */
using DnsClientX;
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;
using Microsoft.Extensions.Options;
using OfficeOpenXml;
using System.Drawing;
using Document = valdaRia.Domain.Core.Models.Document;

namespace valdaRia.Core.Application.Services;

public class EmailDeliveryReportV2Service : IEmailDeliveryReportV2Service
{
    private readonly IEmailDeliveryReportV2Repository _emailDeliveryReportV2Repository;
    private readonly IEmailDeliveryReportSummaryRepository _emailDeliveryReportSummaryRepository;
    private readonly ICompanyRepository _companyRepository;
    private readonly IEmailService _emailService;
    /// <summary>
    /// Single DNS client built in the constructor and reused by every lookup in this class; all
    /// verification queries go to the configured DnsServer and DnsServerPort over UDP.
    /// </summary>
    private readonly ClientX _lookupClient;
    /// <summary>
    /// Bound mail settings: besides configuring _lookupClient, they supply MailDeliveryUrl, which
    /// is placed in failure notification emails.
    /// </summary>
    private readonly MailNotificationConfiguration rabbitMailConfiguration;
    private readonly IDocumentRepository documentRepository;
    private readonly ISystemUser systemUser;
    private readonly ICompanyProfileRepository companyProfileRepository;

    public EmailDeliveryReportV2Service(IEmailDeliveryReportV2Repository emailDeliveryReportV2Repository, ICompanyRepository companyRepository, IEmailDeliveryReportSummaryRepository emailDeliveryReportSummaryRepository, IEmailService emailService, IOptions<MailNotificationConfiguration> mailConfig, IDocumentRepository documentRepository, ISystemUser systemUser, ICompanyProfileRepository companyProfileRepository)
    {
        _emailDeliveryReportV2Repository = emailDeliveryReportV2Repository;
        _emailDeliveryReportSummaryRepository = emailDeliveryReportSummaryRepository;
        _companyRepository = companyRepository;
        _emailService = emailService;
        _lookupClient = new ClientX(new DnsClientX.Configuration(mailConfig.Value.DnsServer, DnsRequestFormat.DnsOverUDP) { Port = mailConfig.Value.DnsServerPort });
        rabbitMailConfiguration = mailConfig.Value;
        this.documentRepository = documentRepository;
        this.systemUser = systemUser;
        this.companyProfileRepository = companyProfileRepository;
    }

    public async Task<ResponseMessage> GetEmailReportSummary(string companyCode, MuiDataGridQueryOption adapterRequest)
    {
        var results = await _emailDeliveryReportV2Repository.GetEmailReportSummary(companyCode, adapterRequest);
        return new(results);
    }

    public async Task<ResponseMessage> GetEmailReportSummaryByCompanyCode(string companyCode, DateTime? dateLimit, CancellationToken cancellationToken)
    {
        // With no limit given, the window starts one hour before the current time from
        // ZonedDateTimeHelper, so a call at 10:00 reports from 09:00.
        var filterDate = dateLimit ?? ZonedDateTime.ZonedDateTimeHelper.Now.AddHours(-1);
        var results = await _emailDeliveryReportSummaryRepository.GetEmailReportDetail(companyCode, filterDate, cancellationToken);
        return new(results);
    }

    public async Task<ResponseMessage> ManageDnsCustomRecordsAsync(int companyProfileId, string emailDomain)
    {
        // The profile is loaded once here and handed to GetDnsCustomRecordsAsync, which reloads it
        // only when null, so the same instance is later used for the update.
        var profile = await companyProfileRepository.GetByCompanyProfileId(companyProfileId);
        var result = await GetDnsCustomRecordsAsync(companyProfileId, emailDomain, profile);
        // Access failures from the lookup come back as an error payload and are returned as is,
        // before any write.
        if (result.Data is ResponseMessage.ResponseErrorMessage)
            return result;

        var model = result.Data as DnsCustomRecordModel;

        // Only a verified result is saved: the domain is stored on the profile with the flag true
        // under the current user's id, then registered with the email service. An unverified
        // result is returned with no write.
        if (model!.IsVerified)
        {
            await companyProfileRepository.UpdateCustomDomainAsync(
                systemUser.UserId, profile.CompanyProfileId, emailDomain, profile.CustomSenderName, true);
            await _emailService.RegisterDomainAsync(new RabbitDomainRequest() { Name = emailDomain });
        }

        return new ResponseMessage(model);
    }

    public async Task CheckDnsCustomRecordsAsync()
    {
        var profiles = await companyProfileRepository.GetProfileCustomDomainAsync();
        // Profiles without a TenantId are skipped because the tenant guid is what the ownership
        // TXT record must contain.
        foreach (var profile in profiles.Where(w => w.TenantId.HasValue))
        {
            // The tenant id goes straight into the expected records, without the company lookup
            // and user check that GetDnsCustomRecordsAsync performs.
            var model = CreateDnsCustomRecordModel(profile.CustomDomain, profile.TenantId!.Value);
            await FetchAndVerifyDnsRecordsAsync(model.DnsRecordReaders);

            // Verified profiles are left as stored; only a failed check writes, setting the
            // verified flag to false under the fixed user name "mailhost system".
            if (!model.IsVerified)
            {
                await companyProfileRepository.UpdateCustomDomainAsync("mailhost system", profile.CompanyProfileId, profile.CustomDomain, profile.CustomSenderName, false);
            }
        }
    }

    public async Task<ResponseMessage> GetDnsCustomRecordsAsync(int companyProfileId, string? emailDomain = null, CompanyProfile? profile = null)
    {
        // A profile passed in by the caller is reused; otherwise it is loaded by id.
        profile ??= await companyProfileRepository.GetByCompanyProfileId(companyProfileId);
        // A missing profile and a profile without a tenant both yield the same access-denied
        // payload, so callers cannot tell the cases apart.
        if (profile == null || !profile.TenantId.HasValue)
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode.AccessDenied, "access denied"));

        // The tenant guid identifies the owning company; the request goes on only when that
        // company's code equals the signed-in user's company code.
        var company = await _companyRepository.GetByGuid(profile.TenantId!.Value);
        if (company == null || systemUser.CompanyCode != company.CompanyCode)
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode.AccessDenied, "access denied"));

        // An empty or null domain falls back to the domain already stored on the profile, so the
        // saved domain can be rechecked without passing it.
        if (string.IsNullOrEmpty(emailDomain))
            emailDomain = profile.CustomDomain;

        // company.GuId equals profile.TenantId here, since the company was fetched by that guid,
        // so this path and the background check expect the same website id.
        var model = CreateDnsCustomRecordModel(emailDomain!, company.GuId);

        await FetchAndVerifyDnsRecordsAsync(model.DnsRecordReaders);

        return new ResponseMessage(model);
    }

    public async Task<ResponseMessage> GetDnsCustomRecordsAsync(string companyCode, string emailDomain)
    {
        // The domain is resolved first and the name of its first answer is used for every check;
        // with no answers or no company for the code, CompanyNotFound is returned with an empty
        // message.
        var hostEntry = await _lookupClient.Resolve(emailDomain);
        var company = await _companyRepository.GetByCompanyCode(companyCode);
        if (hostEntry.Answers.Length == 0 || company is null)
            return new(new ResponseMessage.ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode.CompanyNotFound, ""));

        var answer = hostEntry.Answers.First();

        var model = CreateDnsCustomRecordModel(answer.Name, company.GuId);

        await FetchAndVerifyDnsRecordsAsync(model.DnsRecordReaders);

        return new ResponseMessage(model);
    }


    /// <summary>
    /// Builds the seven expected records for a domain. The No values matter: VerifyTxtRecord picks
    /// its matching rule by No 2 or 4, so renumbering breaks TXT checks. Record 1 is an A record
    /// that starts verified and has no filter; it is still queried, but A has no verifier case, so
    /// it only logs and keeps its preset state. Records 5 to 7 are checked on subdomains, for
    /// example _dmarc.example.org for example.org.
    /// </summary>
    private DnsCustomRecordModel CreateDnsCustomRecordModel(string emailDomain, Guid guId)
    {
        return new DnsCustomRecordModel()
        {
            Domain = emailDomain,
            DnsRecordReaders = [
                    new()
                {
                    No = 1,
                    IsVerified = true,
                    Domain = emailDomain!,
                        Type = DnsRecordType.A
                },
                new()
                {
                    No = 2,
                    Domain = emailDomain ?? "",
                    Type = DnsRecordType.TXT,
                    FilterVerified = @$"mailhost-website-id={guId}"
                },
                new()
                {
                    No = 3,
                    Domain = emailDomain ?? "",
                    Type = DnsRecordType.MX,
                    FilterVerified =@$"10 inbound.mailhost.example"

                },
                new()
                {
                    No = 4,
                    Domain = emailDomain ?? "",
                    Type = DnsRecordType.TXT,
                    FilterVerified = "v=spf1 include:_spf.mailhost.example"
                },
                 new()
                {
                    No = 5,
                    Domain = $"_dmarc.{emailDomain}",
                    Type = DnsRecordType.CNAME,
                        FilterVerified = @"_dmarc.mailhost.example"
                },
                  new()
                {
                    No = 6,
                    Domain = $"mailhost._domainkey.{emailDomain}",
                    Type = DnsRecordType.CNAME,
                    FilterVerified= @"mailhost._domainkey.mailhost.example"
                },new()
                {
                    No = 7,
                    Domain = $"links.{emailDomain}",
                    Type = DnsRecordType.CNAME,
                    FilterVerified= @"links._custom.mailhost.example"
                }
                ]
        };
    }

    private async Task FetchAndVerifyDnsRecordsAsync(List<DnsRecordReader> readers)
    {
        // Records are queried one after another; each verifier changes its reader in place, so the
        // caller's model holds the results afterwards.
        foreach (var reader in readers)
        {
            await UpdateDnsRecordValueAsync(reader);
        }
    }

    private async Task UpdateDnsRecordValueAsync(DnsRecordReader record)
    {
        // All answers of the record's own type are fetched, then passed to the verifier for that
        // type.
        var result = await _lookupClient.ResolveAll(record.Domain, record.Type);
        switch (record.Type)
        {
            case DnsRecordType.MX:
                VerifyMxRecord(record, result);
                break;
            case DnsRecordType.CNAME:
                VerifyCnameRecord(record, result);
                break;
            case DnsRecordType.TXT:
                VerifyTxtRecord(record, result);
                break;
            // Types with no verifier, such as the A record from CreateDnsCustomRecordModel, are
            // reported to Exceptionless with the record attached and otherwise left unchanged.
            default:
                ExceptionlessClient.Default.CreateLog("recode type not found")
            .AddObject(record)
            .AddTags("DnsRecordType")
            .Submit();
                break;
        }
    }

    private void VerifyTxtRecord(DnsRecordReader record, DnsAnswer[] result)
    {
        // With no TXT answers the value shows a fixed message and IsVerified is not touched, so it
        // keeps whatever the reader was created with.
        if (result.Length == 0)
        {
            record.Value = "No records found";
            return;
        }
        // Starts as an empty answer, so a TXT reader with a No other than 2 or 4 falls through to
        // the unverified branch.
        DnsAnswer answer = new();

        if (record.No == 4)
        {
            // The SPF filter is split on spaces and every piece must appear in the same TXT
            // answer, in any order. An answer "v=spf1 include:other ~all
            // include:_spf.mailhost.example" still matches, because extra mechanisms are ignored.
            var arrFilter = record.FilterVerified.Split(" ");
            answer = result.FirstOrDefault(c => arrFilter.All(filter => c.Data.Contains(filter)));
        }
        else if (record.No == 2)
            answer = result.FirstOrDefault(c => c.Data.Contains(record.FilterVerified))!;
        // A matched answer carries DataRaw; the empty fallback does not. A match stores that
        // answer's text and marks the reader verified. Otherwise the first answer's text is shown
        // with IsVerified false, so the user sees what the domain actually publishes.
        if (answer.DataRaw != null)
        {
            record.Value = answer.Data;
            record.IsVerified = true;
        }
        else
        {
            record.Value = result[0].Data;
            record.IsVerified = false;
        }
    }

    private void VerifyMxRecord(DnsRecordReader record, DnsAnswer[] result)
    {
        if (result.Length == 0)
        {
            record.Value = "No records found";
            return;
        }
        // Spaces are stripped from both sides before the substring test, so "10
        // inbound.mailhost.example" matches with any spacing, while a different priority such as
        // 20 does not.
        var answer = result.FirstOrDefault(c => c.Data.Replace(" ", "").Contains(record.FilterVerified.Replace(" ", "")))!;
        // Same outcome rule as the TXT check: the matching answer verifies the reader, otherwise
        // the first answer is shown unverified.
        if (answer.DataRaw != null)
        {
            record.Value = answer.Data;
            record.IsVerified = true;
        }
        else
        {
            record.Value = result[0].Data;
            record.IsVerified = false;
        }
    }

    private void VerifyCnameRecord(DnsRecordReader record, DnsAnswer[] result)
    {
        if (result.Length == 0)
        {
            record.Value = "No records found";
            return;
        }
        // Substring match, so a target with a trailing dot, such as "_dmarc.mailhost.example.",
        // still counts as verified.
        var answer = result.FirstOrDefault(c => c.Data.Contains(record.FilterVerified))!;
        if (answer.DataRaw != null)
        {
            record.Value = answer.Data;
            record.IsVerified = true;
        }
        else
        {
            record.Value = result[0].Data;
            record.IsVerified = false;
        }
    }

    public async Task<ResponseMessage> CreateCustomEmail(CreateCustomEmailModel customEmail,
        string companyCode)
    {
        var companyData = await _companyRepository.GetByCompanyCode(companyCode);

        // The company must exist before the custom domain is written; a missing one returns
        // CompanyNotFound with an empty message.
        if (companyData is null)
            return new(new ResponseMessage.ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode.CompanyNotFound, ""));

        var results = await _emailDeliveryReportV2Repository.UpdateCustomEmailDomain(customEmail, companyCode);

        // The repository returns a bool: true gives a response carrying true with status
        // Successfully, and false maps to InternalServerError.
        if (results)
            return new(results)
            {
                status = new()
                {
                    Code = valdaRia.Domain.Core.Enums.HttpStatusCode.Successfully
                }
            };
        return new(new ResponseMessage.ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode.InternalServerError, ""));

    }

    public async Task<ResponseMessage> GetSettingByCompanyCode(string companyCode)
    {
        var results = await _emailDeliveryReportV2Repository.GetSettingByCompanyCode(companyCode);

        return new(results);
    }

    public async Task<ResponseMessage> SendMailToCustomer(List<EmailDeliveryReportViewModel> datas, string companyCode, string emailAlert, CancellationToken cancellationToken)
    {
        // An empty list counts as success and returns before any company lookup or send.
        if (datas.Count == 0)
            return new(true);

        var company = await _companyRepository.GetByCompanyCode(companyCode);
        if (company is null)
            return new(new ResponseMessage.ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode.CompanyNotFound, ""));
        string[] emails = string.IsNullOrEmpty(emailAlert) ? company.EmailAlert.Split(',') : emailAlert.Split(',');

        var allSent = true;

        foreach (var item in emails)
        {
            // The body is rebuilt for every recipient from the same data.
            var body = CreateEmailNotificationModel(datas, company);
            var rabbitMailObject = CreateRabbitMailObject(body, company, item);
            // Each recipient gets a separate email. The outcome is success only when every send
            // succeeds.
            allSent &= await _emailService.SendEmail(rabbitMailObject);
        }

        if (allSent)
            return new(true);
        return new(new ResponseMessage.ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode.InternalServerError, ""));
    }

    private EmailNotificationEmailModel CreateEmailNotificationModel(List<EmailDeliveryReportViewModel> datas, Company company)
    {
        // Company uses a nested object initializer, which sets Name on the Company instance the
        // model already holds instead of creating one. Company and EmailReportItems must therefore
        // already exist once EmailNotificationEmailModel is constructed.
        var body = new EmailNotificationEmailModel
        {
            Company =
            {
                Name = company.CompanyName
            },
            Url = rabbitMailConfiguration.MailDeliveryUrl
        };

        foreach (var item in datas)
        {
            // One row per report entry; the send time is formatted as day/month/year with 24-hour
            // time.
            body.EmailReportItems.Add(new()
            {
                DocNo = item.DocumentNo,
                BuyerName = item.BuyerName,
                SendTime = item.DateSent.ToString("dd/MM/yyyy HH:mm"),
                Reason = item.Message
            });
        }

        return body;
    }

    private RabbitMailObject<EmailNotificationEmailModel> CreateRabbitMailObject(EmailNotificationEmailModel model, Company company, string emailAlert)
    {
        // ToEmail falls back to the company's whole EmailAlert string when the given address is
        // empty, as with the empty entry a trailing comma leaves in the split list. The sender
        // address and name are the same fixed value.
        return new RabbitMailObject<EmailNotificationEmailModel>()
        {
            Subject = "Failed Document Delivery Status",
            TemplateId = 113,
            ToEmail = string.IsNullOrEmpty(emailAlert) ? company.EmailAlert : emailAlert,
            Data = model,
            FromEmail = "Notification@mailhost.example",
            FromName = "Notification@mailhost.example"
        };
    }

    public async Task<Stream?> GetEmailSummaryXlsL(string companyCode, ReportQueryXlsx request, CancellationToken cancellationToken = default)
    {
        // A null result from the repository yields a null stream, not an empty workbook; an empty
        // list still produces a sheet with only the header row.
        var results = await _emailDeliveryReportV2Repository.GetEmailReportSummaryXlsx(companyCode, request, cancellationToken);

        if (results == null)
            return null;

        // Document definitions are loaded so each row's DocumentType code can be shown as its
        // DocumentNameTh.
        var documentModels = documentRepository.GetDocuments();

        return await CreateXlsx(results, documentModels);
    }

    private async Task<Stream> CreateXlsx(List<EmailDeliveryReportSummary> datas, List<Document> documents)
    {
        // The package is disposed when this block ends, so its bytes are first copied into a new
        // MemoryStream, which starts at position 0 and is left for the caller to dispose.
        using (var p = new ExcelPackage())
        {
            var ws = p.Workbook.Worksheets.Add("Datas");

            ws.TabColor = Color.Black;
            ws.DefaultRowHeight = 12;
            ws.Row(1).Height = 20;
            ws.Row(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            ws.Row(1).Style.Font.Bold = true;

            // Row 1 holds eight fixed headers; data rows start at row 2 and keep the same column
            // order.
            ws.Cells[1, 1].Value = $"DateCycle";
            ws.Cells[1, 2].Value = $"ProductName";
            ws.Cells[1, 3].Value = $"DocumentNo";
            ws.Cells[1, 4].Value = $"DocumentType";
            ws.Cells[1, 5].Value = $"EmailAddress";
            ws.Cells[1, 6].Value = $"Send Date";
            ws.Cells[1, 7].Value = $"Status";
            ws.Cells[1, 8].Value = $"Detail";

            var row = 2;
            foreach (var data in datas)
            {
                ws.Cells[row, 1].Value = data.DateCycle.ToString("dd-MM-yyyy");
                ws.Cells[row, 2].Value = data.ProductName;
                ws.Cells[row, 3].Value = data.DocumentNo;
                // Linear search for each row; an unknown code leaves the cell null, so it shows
                // blank.
                ws.Cells[row, 4].Value = documents.FirstOrDefault(c => c.DocumentCode == data.DocumentType)?.DocumentNameTh;
                ws.Cells[row, 5].Value = data.EmailAddress;
                // Send Date comes from DateStart and is blank when unset; dates in this sheet use
                // dd-MM-yyyy, unlike the slash format in notification emails.
                ws.Cells[row, 6].Value = data.DateStart.HasValue ? data.DateStart.Value.ToString("dd-MM-yyyy") : string.Empty;
                // StatusGroup 0 to 3 map to fixed labels; any other value writes an empty string.
                switch (data.StatusGroup)
                {
                    case 0:
                        ws.Cells[row, 7].Value = "Waiting";
                        break;
                    case 1:
                        ws.Cells[row, 7].Value = "Success";
                        break;
                    case 2:
                        ws.Cells[row, 7].Value = "Failed";
                        break;
                    case 3:
                        ws.Cells[row, 7].Value = "Cancle";
                        break;
                    default:
                        ws.Cells[row, 7].Value = "";
                        break;
                }
                ws.Cells[row, 8].Value = data.Message;

                row++;
            }

            return new MemoryStream(p.GetAsByteArray());
        }
    }
}
