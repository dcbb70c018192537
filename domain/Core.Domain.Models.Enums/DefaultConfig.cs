namespace valdaRia.Core.Domain.Models.Enums;

// Ids of the MasterType rows holding defaults for a new company.
public enum DefaultConfig
{
    DefaultSubCompanyPath = 1,
    BaseInputPath = 2,
    BaseOuputPath = 3,
    BaseCronReturn = 4,
    BaseRdReportNameFormat = 5,
    BaseHsmslot = 6,
    BaseSizeZipXml = 7,
    BaseCertificateCustomerCode = 8
}
