namespace valdaRia.Domain.Core.Constants;

public static class Constants
{
    // MasterType category (code of the parent row) of the coin service cost categories, read by
    // IMasterTypeRepository.GetMasterTypesV2.
    public const string CoinServiceCostCategories = "CoinServiceCostCategories";
}
