/*
 * Stores company certificate files and tracks them as batches of CompanyCertificate rows.
 * AddCompanyCertificate checks the uploaded files and writes each one to the provider from
 * CreateCloudFlareStorageProviderAsync under the tax ID. It then saves one row per file under a
 * shared batch ID and sets matching company profiles to the standard certificate type.
 * UpdatePaidCompanyCertificateAsync and CancelCertificateAsync take a batch ID, find its rows and
 * then act on the company code of the first row. SendMsTeam turns company and profile data into a
 * Teams message with files attached; single-file uploads and the paid update both call it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;
using Gofive.RabbitMail.Client.Common;
using Microsoft.AspNetCore.Http;

namespace valdaRia.Core.Application.Services.V2;

public class CompanyCertificateV2Service : ICompanyCertificateV2Service
{
    /// <summary>
    /// Supplies the caller's company code and username, which become the owner and creator of new
    /// rows and the scope of active-batch lookups.
    /// </summary>
    private readonly ISystemUser systemUser;
    private readonly IStorageProviderFactory storageProviderFactory;
    private readonly ICompanyRepository companyRepository;
    private readonly ICompanyCertificateRepository companyCertificateRepository;
    private readonly IMsTeamNotificationService msTeamNotificationService;
    private readonly ICompanyProfileRepository companyProfileRepository;

    public CompanyCertificateV2Service(ISystemUser systemUser,
        IStorageProviderFactory storageProviderFactory,
        ICompanyRepository companyRepository,
        ICompanyCertificateRepository companyCertificateRepository,
        IMsTeamNotificationService msTeamNotificationService,
        ICompanyProfileRepository companyProfileRepository)
    {
        this.systemUser = systemUser;
        this.storageProviderFactory = storageProviderFactory;
        this.companyRepository = companyRepository;
        this.companyCertificateRepository = companyCertificateRepository;
        this.msTeamNotificationService = msTeamNotificationService;
        this.companyProfileRepository = companyProfileRepository;
    }

    /// <summary>
    /// Saves either one .cer file or a set of .pdf files for a tax ID as a new batch. The file
    /// count picks the case. Storage writes happen first, then the database rows, then the
    /// notification and the profile update. Each step can return an error after the earlier steps
    /// have already taken effect.
    /// </summary>
    public async Task<ResponseMessage> AddCompanyCertificate(string taxId, IFormFile[] files, CancellationToken cancellationToken)
    {
        var company = await companyRepository.GetByCompanyCode(systemUser.CompanyCode);

        // One provider serves every write in the loop below, so all files of a request go to the
        // same company and tax ID scope.
        var storageService = await storageProviderFactory.CreateCloudFlareStorageProviderAsync(company, taxId);

        // Guid.CreateVersion7 gives a time-ordered GUID. Every row of this request shares it, and
        // UpdatePaidCompanyCertificateAsync and CancelCertificateAsync later find the rows by it.
        var batchId = Guid.CreateVersion7();

        // Read once so all rows of the batch carry the same creation time.
        var currentTime = ZonedDateTime.ZonedDateTimeHelper.Now;

        var certificates = new List<CompanyCertificate>();
        // Exactly one file means a certificate upload, which is marked paid at once (BatchIsPaid).
        // Any other count, zero included, is a PDF creation request whose batch is paid later.
        var certificateUploaded = files.Length == 1;
        // Deferred LINQ query; each All call below enumerates it again over the file names.
        var extensions = files.Select(f => Path.GetExtension(f.FileName));
        if (certificateUploaded)
        {
            // For one file named "a.CER" the check passes because the comparison ignores case;
            // "a.pem" is rejected before anything is read or written.
            if (!extensions.All(ext => ext.Equals(".cer", StringComparison.OrdinalIgnoreCase)))
            {
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.V6InvalidInput, "Only .cer is supported for certificate uploading"));

            }
        }

        if (!certificateUploaded)
        {
            // With zero files, All returns true on an empty sequence. The request then passes,
            // writes nothing, and still reaches the tax-ID-wide deactivation and the profile
            // update below.
            if (!extensions.All(ext => ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.V6InvalidInput, "Only .pdf files is supported for certificate creation request"));

            }
        }
        var attachments = new List<EmailAttachment>();

        foreach (var file in files)
        {

            byte[] singleFile;
            string contentType = string.Empty;
            string path = string.Empty;
            // Read the file content into a byte array
            using (var memoryStream = new MemoryStream())
            {
                await file.CopyToAsync(memoryStream, cancellationToken);
                singleFile = memoryStream.ToArray();
            }
            // Routing here depends only on the extension, which the checks above have already
            // narrowed to .pdf or .cer.
            if (Path.GetExtension(file.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // Path.GetFileName drops any directory part of the client name. For example, tax
                // ID "123" and file "x/a.pdf" give "123/pp20/a.pdf" with the platform's separator
                // before the file name.
                path = Path.Combine($"{taxId}/pp20", Path.GetFileName(file.FileName));
                contentType = "application/pdf";
            }
            else
            {
                path = Path.Combine($"{taxId}/cer", Path.GetFileName(file.FileName));
                contentType = "application/x-x509-ca-cert";
            }
            // Attachments are built only in the single-certificate case, since only that case
            // notifies right away. Zero-length files are written and recorded but not attached.
            if (certificateUploaded && file.Length > 0)
            {
                attachments.Add(new EmailAttachment
                {
                    FileName = file.FileName,
                    ContentType = contentType,
                    Content = singleFile
                });
            }
            // A failed write aborts the whole request. Files already written stay in storage, but
            // no rows exist yet because rows are saved only after the loop.
            try
            {
                await storageService.WriteAsync(company.CompanyCode, StorageR2PreFix.CompanyCert, path, singleFile, cancellationToken);

                certificates.Add(new CompanyCertificate
                {
                    FileName = Path.GetFileName(file.FileName),
                    DateCreated = currentTime,
                    TaxId = taxId,
                    CreatedBy = systemUser.Username,
                    CompanyCode = systemUser.CompanyCode,
                    IsActive = true,
                    IsApprove = false,
                    BatchId = batchId,
                    BatchIsPaid = certificateUploaded,
                });
            }
            catch (Exception ex)
            {
                // Tags the failure with the tax ID and company, and attaches the full file array
                // under the failing file's form field name.
                ex.ToExceptionless().SetMessage($"PP 20 from: {taxId} {company.CompanyCode} {company.CompanyName} Upload Failed")
                    .AddObject(files, file.Name ?? "").AddTags("CompanyCertificates").Submit();
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentError, ex.Message));
            }
        }

        // Runs before the inserts, so the new rows, created with IsActive = true, are not touched
        // by this tax-ID-wide update.
        await this.companyCertificateRepository.SetInActiveAllByTaxIdAsync(taxId, cancellationToken);
        foreach (var companyCertificate in certificates)
        {
            await this.companyCertificateRepository.AddCompanyCertificateAsync(companyCertificate, cancellationToken);
        }

        // PDF batches are not announced here; their notification is sent from
        // UpdatePaidCompanyCertificateAsync once the batch is paid. A notification failure returns
        // an error while the new rows stay saved.
        if (certificateUploaded)
        {
            var result = await this.SendMsTeam(company, taxId, attachments);
            if (!result)
            {
                return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentError, "Failed to send notification to MS Team."));
            }
        }

        if (company != null)
        {
            // The returned profiles are changed in memory, and SaveChangesAsync on the same
            // repository is then called to persist the new CertType.
            var companyProfiles = await this.companyProfileRepository.GetCompanyProfilesByTenantIdAndTaxIdAsync(company.GuId, taxId, true);
            if (companyProfiles != null)
            {
                companyProfiles.ForEach(i => i.CertType = CertType.Standard);

                await this.companyProfileRepository.SaveChangesAsync();

                Exceptionless.ExceptionlessClient.Default.CreateLog("UpdateCertType").AddTags("UpdateCertType").AddObject(taxId, "taxId").Submit();
            }
        }

        // Returns the in-memory list of rows built in the loop, one per uploaded file.
        return new ResponseMessage(certificates);
    }

    /// <summary>
    /// Marks a batch paid and sends its stored files to Teams. The files are read back from storage
    /// with the same paths used on upload.
    /// </summary>
    public async Task<ResponseMessage> UpdatePaidCompanyCertificateAsync(Guid batchId, CancellationToken cancellationToken)
    {
        Exceptionless.ExceptionlessClient.Default.CreateLog("UpdatePaidCompanyCertificate").AddTags("UpdatePaidCompanyCertificate").AddObject(batchId, "batchId").Submit();

        var companyCertificates = await this.companyCertificateRepository.GetByBatchIdAsync(batchId, cancellationToken);

        if (companyCertificates == null || !companyCertificates.Any())
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentNotFinds, $"No certificates with batch `{batchId}` found."));
        }

        // The batch is assumed to belong to one company. Only the first row decides the company
        // code.
        var companyCode = companyCertificates.First().CompanyCode;

        // The update is keyed by company code, not by batchId, so it reaches every certificate of
        // that company. The Teams step runs only when the repository reports success.
        var result = await this.companyCertificateRepository.UpdatePaidAllByCompanyCodeAsync(companyCode, cancellationToken);
        if (!result)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentError, "Failed to update certificates."));
        }

        // The list is known to be non-empty here, so this is the first row's tax ID. Later rows
        // are assumed to share it.
        var taxId = companyCertificates
            .Select(it => it.TaxId)
            .FirstOrDefault();

        var company = await this.companyRepository.GetByCompanyCode(companyCode);

        Exceptionless.ExceptionlessClient.Default.CreateLog("UpdatePaidCompanyCertificate", "Empty file from R2").AddTags("UpdatePaidCompanyCertificate").AddObject(companyCode, "companyCode").Submit();
        var storageService = await this.storageProviderFactory.CreateCloudFlareStorageProviderAsync(company, taxId);
        var attachments = new List<EmailAttachment>();

        foreach (var certificate in companyCertificates)
        {
            var path = string.Empty;
            var contentType = string.Empty;
            // Mirrors the upload routing so the rebuilt path matches the path the file was written
            // to.
            if (Path.GetExtension(certificate.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {

                // For tax ID "123" and file "a.pdf" this gives "123/pp20/a.pdf" on a '/' platform,
                // the same shape as the upload path.
                path = Path.Combine(taxId, "pp20", certificate.FileName);
                contentType = "application/pdf";
            }
            else
            {
                path = Path.Combine(taxId, "cer", certificate.FileName);
                contentType = "application/x-x509-ca-cert";

            }

            // The storage prefix, passed as a separate argument to WriteAsync on upload, is
            // prepended here as the enum member's name to form the full read path.
            var fileinfo = new StorageFileInfo(Path.Combine(StorageR2PreFix.CompanyCert.ToString(), path));
            // ReadFileAsync fills fileinfo.Content in place; the code reads the bytes from there
            // rather than from a return value.
            await storageService.ReadFileAsync(fileinfo, default, cancellationToken);

            var singleFile = fileinfo.Content.ToArray();
            // A missing or empty file is logged and left out instead of failing, so the
            // notification still goes out with whatever files were found.
            if (singleFile.Length != 0)
            {

                attachments.Add(new EmailAttachment
                {
                    FileName = certificate.FileName,
                    ContentType = contentType,
                    Content = singleFile
                });
            }
            else
            {
                Exceptionless.ExceptionlessClient.Default.CreateLog("UpdatePaidCompanyCertificateAsync", "Empty file from R2").AddTags("CompanyCertificates").AddObject(fileinfo).Submit();

            }
        }

        // If sending fails, the error is returned after the paid flags have already been
        // committed.
        var sendMsTeamResult = await this.SendMsTeam(company, taxId, attachments);
        if (!sendMsTeamResult)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentError, "Failed to send notification to MS Team."));
        }

        return new ResponseMessage("Certificates updated and notifications sent successfully.");
    }

    /// <summary>
    /// Scoped to the caller's company code, so a tax ID from another company returns that company's
    /// rows only if the codes match.
    /// </summary>
    public async Task<List<CompanyCertificate>> GetActiveBatchInfoAsync(string taxId, CancellationToken cancellationToken)
    {
        return await this.companyCertificateRepository.GetActiveBatch(systemUser.CompanyCode, taxId, cancellationToken);
    }

    /// <summary>
    /// Same lookup pattern as the paid update: the batch ID only identifies the company. The cancel
    /// call is then keyed by that company code.
    /// </summary>
    public async Task<ResponseMessage> CancelCertificateAsync(Guid batchId, CancellationToken cancellationToken)
    {
        Exceptionless.ExceptionlessClient.Default.CreateLog("CancelCertificate")
            .AddTags("CancelCertificate").AddObject(batchId, nameof(batchId))
            .Submit();


        var companyCertificates = await this.companyCertificateRepository.GetByBatchIdAsync(batchId, cancellationToken);

        if (companyCertificates == null || !companyCertificates.Any())
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentNotFinds, $"No certificates with batch `{batchId}` found."));
        }

        var companyCode = companyCertificates.First().CompanyCode;

        var result = await this.companyCertificateRepository.CancelAllByCompanyCodeAsync(companyCode, cancellationToken);
        if (!result)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.DocumentError, "Failed to cancel certificates."));
        }

        // Log cancellation
        Exceptionless.ExceptionlessClient.Default.CreateLog("CancelCertificate - Certificates cancelled successfully")
            .AddTags("CancelCertificate", "Success")
            .AddObject(batchId, nameof(batchId))
            .AddObject(companyCode, nameof(companyCode))
            .Submit();

        return new ResponseMessage("Certificates cancelled successfully.");
    }

    /// <summary>
    /// Builds the template's placeholder values and sends them with the given attachments. The
    /// result is the notification service's boolean, which callers turn into a DocumentError
    /// response.
    /// </summary>
    private async Task<bool> SendMsTeam(Company? company, string taxId, List<EmailAttachment>? attachments = null)
    {
        var companyProfile = await this.companyProfileRepository.GetProfileByTenantAndTaxId(company.GuId, taxId);

        // Phone number fills both companyTel and contractTel, and EmailAlert fills both
        // contractName and contractEmail. Address1 "A" and Address2 "B" give "A B"; a null
        // Address2 gives "A " because null concatenates as empty.
        var data = new Dictionary<string, string>
        {
            {
                "companyName", companyProfile.CompanyName
            },
            {
                "companyNameEn", companyProfile.CompanyNameEn
            },
            {
                "taxId", taxId
            },
            {
                "companyCode", company.CompanyCode
            },
            {
                "companyAddress", companyProfile.Address1+" "+ companyProfile.Address2
            },
            {
                "companyTel", companyProfile.PhoneNumber
            },
            {
                "contractName", company.EmailAlert
            },
            {
                "contractTel", companyProfile.PhoneNumber
            },
            {
                "contractEmail", company.EmailAlert
            }

        };

        // The template name, Teams config type and title are fixed. Attachments may be null when
        // the default is used, or an empty list.
        return await this.msTeamNotificationService.SendNotificationFromHtmlTemplate(data, "emailToChannelCompanyUploadPP20.html", ConfigType.MsTeam_CompanyCert, "New Company Certificate",attachments);
    }
}
