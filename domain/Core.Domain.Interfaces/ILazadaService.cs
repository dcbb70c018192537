/*
 * Lazada integration contract. It loads a seller's integration setting and uses an access token to
 * fetch orders, order items, transaction details and seller vouchers. It also checks webhook
 * signatures and refreshes access tokens.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ILazadaService
{
    Task<IntegrationSettingViewModel> GetLazadaIntegrationSettingAsync(string sellerId);
    Task<LazadaOrder> GetOrder(string orderId, string sellerId, string accessToken);
    Task<List<LazadaOrderItem>> GetOrderItems(string orderId, string sellerId, string accessToken);
    Task<List<LazadaTransactionDetail>> GetTransacitonDetails(string orderId, string accessToken);
    /// <summary>
    /// The voucher list is paged; pageNumber defaults to 1 and pageSize to 10.
    /// </summary>
    Task<LazadaSellerVoucherListData> GetSellerVoucherList(string accessToken, string voucherType, int pageNumber = 1, int pageSize = 10);
    bool VerifyWebhookSignature(string requestBody, string signatureFromHeader);
    /// <summary>
    /// tryCount defaults to 0 and maxTryCount to 3, so callers usually pass only the refresh token
    /// and the detail setting.
    /// </summary>
    Task<LazadaAccessTokenResponse> RefreshAccessTokenAsync(string refreshToken, IntegrationDetailSettingDto detailSetting, int tryCount = 0, int maxTryCount = 3);
}
