/*
 * Two MediatR handlers for SMS delivery reports: one inserts a new report row from the command,
 * and the other finds the newest matching report and overwrites its status and message. Both
 * persist through the repository's SaveChangesAsync, and the update path raises a
 * DomainNotification and returns false when nothing matches.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Domain.CommandHandlers;

public class SmsDeliveryCommandHandler :
    IRequestHandler<AddSmsDeliveryReportCommand, bool>,
    IRequestHandler<UpdateSmsDeliveryReportCommand, bool>
{
    private readonly ISmsDeliveryReportRepository smsDeliveryReportRepository;
    private readonly IMediatorHandler bus;

    public SmsDeliveryCommandHandler(ISmsDeliveryReportRepository smsDeliveryReportRepository, IMediatorHandler bus)
    {
        this.smsDeliveryReportRepository = smsDeliveryReportRepository;
        this.bus = bus;
    }

    public async Task<bool> Handle(AddSmsDeliveryReportCommand request, CancellationToken cancellationToken)
    {
        // DateSent defaults to the current zoned time, and this matters to the update handler,
        // which picks the report with the newest DateSent.
        var report = new SmsDeliveryReport
        {
            EtaxNo = request.EtaxNo,
            CompanyCode = request.CompanyCode,
            ProductCode = request.ProductCode,
            TemplateNo = request.TemplateNo,
            DocumentNo = request.DocumentNo,
            SmstelNo = request.SmstelNo,
            StatusId = request.StatusId,
            Message = request.Message,
            DateSent = request.DateSent ?? ZonedDateTime.ZonedDateTimeHelper.Now
        };
        smsDeliveryReportRepository.Add(report);
        await smsDeliveryReportRepository.SaveChangesAsync();
        return true;
    }

    public async Task<bool> Handle(UpdateSmsDeliveryReportCommand request, CancellationToken cancellationToken)
    {
        // A null SmstelNo matches any number of the document, while an empty string must match
        // exactly. Among matches the newest DateSent wins: with number A sent at 09:00 and number
        // B at 10:00, a null SmstelNo updates the 10:00 report for B.
        var report = await smsDeliveryReportRepository.GetAll()
            .Where(x => x.EtaxNo == request.EtaxNo && x.DocumentNo == request.DocumentNo
                        && (request.SmstelNo == null || x.SmstelNo == request.SmstelNo))
            .OrderByDescending(x => x.DateSent)
            .FirstOrDefaultAsync(cancellationToken);
        if (report == null)
        {
            await bus.RaiseEvent(new DomainNotification(nameof(UpdateSmsDeliveryReportCommand),
                $"SMS report of document {request.DocumentNo} of job {request.EtaxNo} not found"));
            return false;
        }

        // The query is tracked, so these assignments are saved; DateSent is kept, and DateModified
        // records when the update happened.
        report.StatusId = request.StatusId;
        report.Message = request.Message;
        report.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        await smsDeliveryReportRepository.SaveChangesAsync();
        return true;
    }
}
