/*
 * Identifies the sent mail and the recipient that a delivery callback reports on.
 */
namespace valdaRia.Domain.Core.Models;

public class RabbitMailCallbackData
{
    public string MessageId { get; set; }
    public string RecipientEmail { get; set; }
}
