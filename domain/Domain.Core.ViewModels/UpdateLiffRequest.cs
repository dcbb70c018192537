/*
 * Request carrying the LineLiff and LineChanelAccessToken values to update.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class UpdateLiffRequest
{
    public string LineLiff { get; set; }
    public string LineChanelAccessToken { get; set; }
}
