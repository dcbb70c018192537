/*
 * Contract that consumes events either from a request model or for a given hour, each reporting
 * success as a bool.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEventConsumerService
{
    Task<bool> ConsumeD365BusinessCentralEvent(D365EventConsumeModel request);
    Task<bool> ConsumeFlowAccountEvent(int hour);
}
