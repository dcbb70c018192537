/*
 * The status block of a ServiceResponseViewModel reply, judged by its Code.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class ServiceResponseStatusViewModel
{
    public string Code { get; set; }
    public string Description { get; set; }
}
