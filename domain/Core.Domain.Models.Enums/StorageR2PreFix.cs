namespace valdaRia.Core.Domain.Models.Enums;

// Top-level folder in R2 storage; the name is used in the stored paths.
public enum StorageR2PreFix
{
    ValdaRia,
    Static,
    ConsumerLogo,
    CompanyCert,
    EXCELIMPORTHISTORY
}
