namespace valdaRia.Core.Domain.Models;

// Bound from the "LazadaSettings" section: the Lazada Open Platform app and API base URL.
public class LazadaSettings
{
    public string BaseUrl { get; set; }
    public string AppKey { get; set; }
    public string AppSecret { get; set; }
}
