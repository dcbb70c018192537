/*
 * Turns incoming integration triggers into event-bus messages: each method wraps its input in an
 * event object, publishes it through the injected bus and reports the outcome as a boolean instead
 * of throwing.
 */
using EventBus.Abstractions;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Generator.Events;
using Exceptionless;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services
{
     public class EventConsumerService : IEventConsumerService
     {
          private readonly IEventBus _eventBus;

          public EventConsumerService(IEventBus eventBus)
          {
               _eventBus = eventBus;
          }

          /// <summary>
          /// Returns true once the publish completes; any exception from building or publishing the
          /// event is sent to Exceptionless with the request attached, and the method returns
          /// false.
          /// </summary>
          public async Task<bool> ConsumeD365BusinessCentralEvent(D365EventConsumeModel request)
          {
               try
               {
                    await _eventBus.PublishAsync(new D365ConsumerEvent(request));
                    return true;
               }
               catch (Exception ex)
               {
                    ex.ToExceptionless().AddObject(request, "request")
                    .AddTags(LogTagGroup.D365BCEventConsumer)
                    .Submit();
                    return false;
               }
          }
          /// <summary>
          /// Follows the same pattern as the Business Central method, but the error report carries
          /// only the tag, not the hour.
          /// </summary>
          public async Task<bool> ConsumeFlowAccountEvent(int hour)
          {
               try
               {
                    await _eventBus.PublishAsync(new FlowAccountConsumerEvent(hour));
                    return true;
               }
               catch (Exception ex)
               {
                    ex.ToExceptionless()
                    .AddTags(LogTagGroup.FlowAccountEventConsumer)
                    .Submit();
                    return false;
               }


          }
     }
}
