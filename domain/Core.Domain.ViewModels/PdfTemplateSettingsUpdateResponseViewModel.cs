/*
 * Outcome of saving PDF template settings: a success flag and a message.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class PdfTemplateSettingsUpdateResponseViewModel
{
    public bool Success { get; set; }
    public string Message { get; set; }
}
