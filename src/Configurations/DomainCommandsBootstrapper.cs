/*
 * Registers the MediatR request handlers for the core domain commands, each returning a bool to
 * the sender. Some handler classes serve several commands: SmsDeliveryCommandHandler handles both
 * adding and updating SMS reports, and ProcessRdCommandHandler handles three RD commands. Each
 * line is its own scoped registration, so the container creates a separate handler instance per
 * command interface, even within one scope.
 */
using valdaRia.Core.Domain.CommandHandlers;
using valdaRia.Core.Domain.Commands;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace valdaRia.Core.Application.Configurations;

public static class DomainCommandsBootstrapper
{
    public static IServiceCollection AddCommonCommandsService(this IServiceCollection services)
    {
        services.AddScoped<IRequestHandler<SetJobTaskJobOrderNoCommand, bool>, JobTaskCommandHandler>();
        services.AddScoped<IRequestHandler<SetJobTaskDetailConversationIdCommand, bool>, JobTaskDetailCommandHandler>();
        services.AddScoped<IRequestHandler<AddEmailDeliveryReportCommand, bool>, EmailDeliveryCommandHandler>();
        services.AddScoped<IRequestHandler<AddSmsDeliveryReportCommand, bool>, SmsDeliveryCommandHandler>();
        services.AddScoped<IRequestHandler<UpdateSmsDeliveryReportCommand, bool>, SmsDeliveryCommandHandler>();
        services.AddScoped<IRequestHandler<ProcessInformStatusCommand, bool>, ProcessRdCommandHandler>();
        services.AddScoped<IRequestHandler<ProcessRdTaxInvoiceResponseCommand, bool>, ProcessRdCommandHandler>();
        services.AddScoped<IRequestHandler<ProcessTraderRegisterCommand, bool>, ProcessRdCommandHandler>();
        services.AddScoped<IRequestHandler<HandleRDResponseCommand, bool>, HandleRDResponseCommandHandler>();
        services.AddScoped<IRequestHandler<ProcessRDResponseCommand, bool>, ProcessRDResponseCommandHandler>();
      
        return services;
    }
}
