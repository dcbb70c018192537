namespace valdaRia.Core.Domain.ViewModels;

// Reply of /api/v2/order/get_buyer_invoice_info.
public class ShopeeGetBuyerInvoiceInfo : ShopeeServiceResponse<ShopeeBuyerInvoiceInfoResponse>
{
}
