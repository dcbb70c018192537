namespace valdaRia.Core.Domain.Models;

// Reply envelope of the HR (Gofive Core) API.
public class CoreResponseMessage<T>
{
    public T Data { get; set; }
    public string Message { get; set; }
}
