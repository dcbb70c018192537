namespace valdaRia.Domain.Core.Interfaces;

// The signed-in user of the current scope.
public interface ISystemUser
{
    string UserId { get; }
    string Username { get; }
    string CompanyCode { get; }
    string PictureUrl { get; }
    int AccessLevel { get; }
    valdaRia.Domain.Core.Models.User User { get; }
    bool IsAuthenticated();
    Task LoadUser();
}
