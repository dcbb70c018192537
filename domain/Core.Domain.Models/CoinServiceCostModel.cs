namespace valdaRia.Core.Domain.Models;

// A coin service cost category (mapped from a MasterType row; Value is the cost).
public class CoinServiceCostModel
{
    public int MasterTypeId { get; set; }
    public int? ParentId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string NameEn { get; set; }
    public string Value { get; set; }
    public string Description { get; set; }
    public int? Sequence { get; set; }
}
