/*
 * Integration event that carries one Customer; the empty constructor lets the event bus
 * deserialize it.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

public record AddOrUpdateCustomerEvent : IntegrationEvent
{
    public AddOrUpdateCustomerEvent()
    {
    }

    public AddOrUpdateCustomerEvent(Customer customer)
    {
        Customer = customer;
    }

    public Customer Customer { get; set; }
}
