/*
 * Shopee integration contract. It checks a webhook signature against the HTTP request and payload,
 * and loads a shop's integration setting. It builds API URLs, fetches order details and buyer
 * invoice info for lists of order ids, and refreshes access tokens.
 */
using Microsoft.AspNetCore.Http;

namespace valdaRia.Core.Domain.Interfaces;

public interface IShopeeService
{
    bool VerifySignature(HttpRequest request, string payload);
    Task<ShopeeGetOrderDetail> GetOrderDetailAsync(List<string> orderIds, string accessToken, long shopId, IntegrationSettingViewModel setting);
    Task<IntegrationSettingViewModel> GetShopeeIntegrationSettingAsync(long shopId);
    string GenUrl(string path, List<KeyValuePair<string, string>> queryParams = null);
    /// <summary>
    /// Like GenUrl, but the built URL also carries the shop's access token and shop id.
    /// </summary>
    string GenUrlWithShopIdAndToken(string path, string accessToken, long shopId, List<KeyValuePair<string, string>> queryParams = null);
    Task<ShopeeGetBuyerInvoiceInfo> GetBuyerInvoiceInfo(List<string> orderIds, string accessToken, long shopId, IntegrationSettingViewModel setting);
    /// <summary>
    /// tryCount defaults to 0 and maxTryCount to 3, so callers usually omit both.
    /// </summary>
    Task<ShopeeAccessTokenResponse> RefreshAccessTokenAsync(long shopId, string refreshToken, IntegrationDetailSettingDto detailSetting, int tryCount = 0, int maxTryCount = 3);
}
