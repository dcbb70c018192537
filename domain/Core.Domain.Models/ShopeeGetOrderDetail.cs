namespace valdaRia.Core.Domain.Models;

// Reply of /api/v2/order/get_order_detail.
public class ShopeeGetOrderDetail : ShopeeServiceResponse<ShopeeOrderDetailResponse>
{
}
