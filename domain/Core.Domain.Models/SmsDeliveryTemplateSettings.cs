/*
 * Template id and sender id for delivery SMS; TemplateId may be null.
 */
namespace valdaRia.Core.Domain.Models;

public class SmsDeliveryTemplateSettings
{
    public int? TemplateId { get; set; }
    public string SenderId { get; set; }
}
