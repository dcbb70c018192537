/*
 * Forwards a company's document count queries to the transaction repository. For a grid query it
 * counts by SMS, by email and by RD status; it also returns a total transaction count for a date
 * range given as strings. Each method awaits the repository call with the caller's cancellation
 * token and returns the result unchanged.
 */
using valdaRia.Core.Domain.Core.Dtos;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services;

public class TransactionV2Service : ITransactionV2Service
{
    private readonly ValdaRiaDbContext _dbContext;
    private readonly ITransactionV2Repository _transactionRepository;

    public TransactionV2Service(ValdaRiaDbContext dbContext, ITransactionV2Repository transactionRepository)
    {
        _dbContext = dbContext;
        _transactionRepository = transactionRepository;
    }

    public async Task<TransactionCountDto> GetDocumentBySmsCount(
        string companyCode,
        MuiDataGridQueryOption query,
        CancellationToken cancellationToken)
    {
        return await _transactionRepository.GetDocumentBySmsCount(companyCode, query, cancellationToken);
    }

    public async Task<TransactionCountDto> GetDocumentByEmailCount(
        string companyCode,
        MuiDataGridQueryOption query,
        CancellationToken cancellationToken)
    {
        return await _transactionRepository.GetDocumentByEmailCount(companyCode, query, cancellationToken);
    }

    /// <summary>
    /// Returns its own DTO type rather than the one shared by the SMS and email counts, so its
    /// shape comes from TransactionRdStatusCountDto.
    /// </summary>
    public async Task<TransactionRdStatusCountDto> GetDocumentByRdStatusCount(
    string companyCode,
    MuiDataGridQueryOption query,
    CancellationToken cancellationToken)
    {
        return await _transactionRepository.GetDocumentByRdStatusCount(companyCode, query, cancellationToken);
    }

     /// <summary>
     /// The date bounds are passed on as strings; parsing them and deciding whether the range is
     /// inclusive are left to the repository.
     /// </summary>
     public async Task<int> GetTransactionCountByCompany(string companyCode,string dateStart, string dateEnd, CancellationToken cancellationToken)
     {
         return await _transactionRepository.GetTransactionCountByCompany(companyCode, dateStart, dateEnd,cancellationToken);
     }
}
