/*
 * Answer to an e-mail availability check: only whether it is free.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class EmailCheckResultModel
{
    public bool IsAvailable { get; set; }
}
