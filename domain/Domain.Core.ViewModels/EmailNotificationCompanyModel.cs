/*
 * Company block of the failed-delivery mail template: only its name.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class EmailNotificationCompanyModel
{
    public string Name { get; set; }
}
