namespace valdaRia.Domain.Core.Models;

// The answer given to a logged request (mapped onto RequestLog by name).
public class Response
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Message { get; set; }
}
