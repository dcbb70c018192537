/*
 * Asks for the report date of one document, named by company code and EtaxNo, to be updated; the
 * event itself carries no date.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

public record UpdateReportDateDocumentEvent : IntegrationEvent
{
    public UpdateReportDateDocumentEvent()
    {
    }

    public UpdateReportDateDocumentEvent(string companyCode, string etaxNo)
    {
        CompanyCode = companyCode;
        EtaxNo = etaxNo;
    }

    public string CompanyCode { get; set; }
    public string EtaxNo { get; set; }
}
