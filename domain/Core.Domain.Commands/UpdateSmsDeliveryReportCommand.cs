using MediatR;

namespace valdaRia.Core.Domain.Commands;

// Sets the status of the SMS report identified by document and telephone number.
public class UpdateSmsDeliveryReportCommand : IRequest<bool>
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string SmstelNo { get; set; }
    public int StatusId { get; set; }
    public string Message { get; set; }
}
