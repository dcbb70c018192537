namespace valdaRia.Core.Domain.Models;

// A template mail for the RabbitMail "messages/send" endpoint: RabbitMail renders template
// TemplateId in Language with Data.
public class RabbitMailObject<T>
{
    public int TemplateId { get; set; }
    public string ToEmail { get; set; }
    public string Subject { get; set; }
    public string FromEmail { get; set; }
    public string FromName { get; set; }
    public string Language { get; set; }
    public T Data { get; set; }
}
