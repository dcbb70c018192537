namespace valdaRia.Core.Domain.ViewModels;

// Reply envelope of the Client Portal services: { "status": { "code", "description" }, "data" }.
// Status.Code "1000" means success.
public class ServiceResponseViewModel<T>
{
    public ServiceResponseStatusViewModel Status { get; set; }
    public T Data { get; set; }
}
