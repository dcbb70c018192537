namespace valdaRia.Core.Domain.ViewModels;

// Who started an import that runs outside a signed-in request (carried on the generator events).
public class EventUserImportModel
{
    public string UserId { get; set; }
    public UserHistoryType UserType { get; set; }
}
