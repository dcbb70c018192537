/*
 * Line-item projection without the owning document's keys or navigation property, so an item
 * serialises without the JobTaskDetail-to-items reference cycle of the entity.
 */
namespace valdaRia.Domain.Core.Models;

public class JobTaskDetailItemDto
{
    public long JobTaskDetailItemId { get; set; }
    public int Sequence { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string Description { get; set; }
    public decimal? Quantity { get; set; }
    public string UnitName { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? Discount { get; set; }
    public decimal? VatRate { get; set; }
    public decimal? VatAmount { get; set; }
    public decimal? Total { get; set; }
}
