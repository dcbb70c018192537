/*
 * Turns an AddEmailDeliveryReportCommand into a new EmailDeliveryReport row, copying each field of
 * the command, and saves it at once through the repository.
 */
using MediatR;

namespace valdaRia.Core.Domain.CommandHandlers;

public class EmailDeliveryCommandHandler : IRequestHandler<AddEmailDeliveryReportCommand, bool>
{
    private readonly IEmailDeliveryReportRepository emailDeliveryReportRepository;

    public EmailDeliveryCommandHandler(IEmailDeliveryReportRepository emailDeliveryReportRepository)
    {
        this.emailDeliveryReportRepository = emailDeliveryReportRepository;
    }

    public async Task<bool> Handle(AddEmailDeliveryReportCommand request, CancellationToken cancellationToken)
    {
        // DateSent falls back to the current zoned time when the command carries none, so every
        // stored report has a send date.
        var report = new EmailDeliveryReport
        {
            EtaxNo = request.EtaxNo,
            CompanyCode = request.CompanyCode,
            ProductCode = request.ProductCode,
            TemplateNo = request.TemplateNo,
            DocumentNo = request.DocumentNo,
            EmailAddress = request.EmailAddress,
            StatusId = request.StatusId,
            EmailTemplateId = request.EmailTemplateId,
            Message = request.Message,
            DateSent = request.DateSent ?? ZonedDateTime.ZonedDateTimeHelper.Now
        };
        emailDeliveryReportRepository.Add(report);
        await emailDeliveryReportRepository.SaveChangesAsync();
        // True once the save completes; this handler has no path that returns false.
        return true;
    }
}
