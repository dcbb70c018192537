namespace valdaRia.Core.Domain.Models;

// Registers a custom sender domain with RabbitMail ("domains" endpoint).
public class RabbitDomainRequest
{
    public string Name { get; set; }
}
