using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.AspNetCore.Http;

namespace valdaRia.Core.Application.Services.V2;

/// <summary>
/// Withholding-tax certificate operations for a company. Uploads and active-batch lookups are keyed
/// by taxId, while paying and cancelling target a single batch by its Guid. Every call takes a
/// CancellationToken, and upload accepts several files at once.
/// </summary>
public interface ICompanyCertificateV2Service
{
    /// <summary>
    /// Add company certificate
    /// </summary>
    Task<ResponseMessage> AddCompanyCertificate(string taxId, IFormFile[] files, CancellationToken cancellationToken);

    /// <summary>
    /// Thanh toán hóa đơn cho lô chứng từ khấu trừ thuế
    /// </summary>
    Task<ResponseMessage> UpdatePaidCompanyCertificateAsync(Guid batchId, CancellationToken cancellationToken);
    
    /// <summary>
    /// Hủy yêu cầu chứng từ khấu trừ thuế
    /// </summary>
    Task<ResponseMessage> CancelCertificateAsync(Guid batchId, CancellationToken cancellationToken);
    
    /// <summary>
    /// Lấy thông tin chứng từ khấu trừ thuế
    /// </summary>
    Task<List<CompanyCertificate>> GetActiveBatchInfoAsync(string taxId, CancellationToken cancellationToken);
}
