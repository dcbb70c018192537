/*
 * Contract for a company's coin billing: reading its current subscription and balance, pricing
 * documents before they are created, and building and paying charge items. Every method except
 * GetAllServiceCost is scoped to one company. Seven of the nine methods also take a module name,
 * and all of them take a CancellationToken.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ICoinService
{
    Task<ServiceResponseViewModel<CurrentSubscriptionModel>> GetCurrentSubscriptionAsync(valdaRia.Domain.Core.Models.Company company, string module, CancellationToken cancellationToken);
    /// <summary>
    /// When the caller omits count, it defaults to 1.
    /// </summary>
    Task<PreCreateDocumentModalDto> GetPreCreateDocumentModal(string companyCode, string sellerTaxId, string module, CancellationToken ct, int count = 1);
    Task<PreCreateDocumentExcelResponseDto> GetPreCreateDocumentExcelAsync(string companyCode, IEnumerable<SellerCompanyCodeWithCount> sellers, string module, CancellationToken cancellationToken);
    Task<CoinCalculateModel> TransactionCalculate(string companyCode, DataImportModel model, string module, CancellationToken cancellationToken);
    Task<List<CoinPaymentClientPortalItem>> CreatePaymentItemList(string companyCode, CoinPaymentRequestModel payRequest, string module, CancellationToken cancellationToken);
    Task<ResponseMessage> GetBalance(string companyCode, CancellationToken cancellationToken);
    Task<ResponseMessage> SendItemsToPay(string companyCode, CoinPaymentRequestModel payRequest, string module, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a plain decimal amount, while TransactionCalculate returns a CoinCalculateModel for
    /// the same kind of input.
    /// </summary>
    Task<decimal> CalculateAndPay(string companyCode, DataImportModel model, string module, CancellationToken cancellationToken);
    Task<ResponseMessage> GetAllServiceCost(CancellationToken cancellationToken);
}
