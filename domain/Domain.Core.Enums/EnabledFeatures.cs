/*
 * Bit flags for Company.EnabledFeatures; for example, 5 enables CreateCompany and
 * IsOnlyOneInvoiceConvert.
 */
namespace valdaRia.Domain.Core.Enums;

[Flags]
public enum EnabledFeatures
{
    None = 0,
    CreateCompany = 1,
    EnabledClientPortal = 2,
    IsOnlyOneInvoiceConvert = 4,
    PostEReviseAllow = 8,
    ImportCustomData = 16,
    BlsCompanyReport = 32
}
