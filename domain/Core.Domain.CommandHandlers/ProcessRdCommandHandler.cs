/*
 * Three MediatR handlers share this class: two validate an incoming entity and hand it to the RD
 * response service as a new row, and the third updates a document's RD status through the job task
 * detail service. Each reports failure by raising a DomainNotification on the mediator bus and
 * returning false. The status handler can chain SetJobTaskDetailConversationIdCommand, so the
 * conversation id is written only after the status update has found the document.
 */
using MediatR;

namespace valdaRia.Core.Domain.CommandHandlers;

// Stores what the RD gateway reported: a registered profile, a trader registration, or the RD
// status of a submitted document.
public class ProcessRdCommandHandler :
    IRequestHandler<ProcessInformStatusCommand, bool>,
    IRequestHandler<ProcessRdTaxInvoiceResponseCommand, bool>,
    IRequestHandler<ProcessTraderRegisterCommand, bool>
{
    private readonly IRdResponseService rdResponseService;
    private readonly IJobTaskDetailService jobTaskDetailService;
    private readonly IMediatorHandler bus;

    public ProcessRdCommandHandler(IRdResponseService rdResponseService, IJobTaskDetailService jobTaskDetailService, IMediatorHandler bus)
    {
        this.rdResponseService = rdResponseService;
        this.jobTaskDetailService = jobTaskDetailService;
        this.bus = bus;
    }

    /// <summary>
    /// A missing profile, or a ProfileCode that is null, empty or whitespace, is rejected before
    /// anything is stored.
    /// </summary>
    public async Task<bool> Handle(ProcessInformStatusCommand request, CancellationToken cancellationToken)
    {
        if (request.RdProfile == null || string.IsNullOrWhiteSpace(request.RdProfile.ProfileCode))
        {
            await bus.RaiseEvent(new DomainNotification(nameof(ProcessInformStatusCommand), "No RD profile"));
            return false;
        }

        // The row gets this database's key and creation date, not the sender's.
        var profile = request.RdProfile;
        profile.RdProfileId = 0;
        // Only an unset DateCreated (the DateTime default) is filled in, and a date the sender
        // supplied stays; these changes alter the command's own object, since profile refers to
        // it.
        if (profile.DateCreated == default)
        {
            profile.DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now;
        }

        await rdResponseService.AddRdProfileAsync(profile);
        return true;
    }

    /// <summary>
    /// This follows the profile handler step by step: it rejects a missing registration or a blank
    /// ProfileCode, resets the key to 0 and fills DateCreated only when it is unset.
    /// </summary>
    public async Task<bool> Handle(ProcessTraderRegisterCommand request, CancellationToken cancellationToken)
    {
        if (request.TraderRegistration == null || string.IsNullOrWhiteSpace(request.TraderRegistration.ProfileCode))
        {
            await bus.RaiseEvent(new DomainNotification(nameof(ProcessTraderRegisterCommand), "No trader registration"));
            return false;
        }

        var registration = request.TraderRegistration;
        registration.TraderRegistrationId = 0;
        if (registration.DateCreated == default)
        {
            registration.DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now;
        }

        await rdResponseService.AddTraderRegisterAsync(registration);
        return true;
    }

    public async Task<bool> Handle(ProcessRdTaxInvoiceResponseCommand request, CancellationToken cancellationToken)
    {
        // StatusId is cast to TransferRdStatus exactly as received, and the service is asked to
        // write it to the matching document.
        var updated = await jobTaskDetailService.UpdateRDStatusAsync(request.EtaxNo, request.DocumentNo, (TransferRdStatus)request.StatusId);
        // The result is read as a count of updated rows, so 0 means no detail matched EtaxNo and
        // DocumentNo.
        if (updated == 0)
        {
            await bus.RaiseEvent(new DomainNotification(nameof(ProcessRdTaxInvoiceResponseCommand),
                $"Document {request.DocumentNo} of job {request.EtaxNo} not found"));
            return false;
        }

        // The answer names the RD conversation the document belongs to.
        if (!string.IsNullOrWhiteSpace(request.ConversationId))
        {
            // This runs only after the status update succeeded, so the command's own not-found
            // check normally passes; its result is not inspected, and a blank conversation id
            // never replaces a stored one.
            await bus.SendCommand(new SetJobTaskDetailConversationIdCommand(request.EtaxNo, request.DocumentNo, request.ConversationId));
        }

        return true;
    }
}
