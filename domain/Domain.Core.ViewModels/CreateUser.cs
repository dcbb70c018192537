/*
 * Input for a new user: contact details, company, access level (99 is Admin) and an optional
 * language id.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class CreateUser
{
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public string DisplayName { get; set; }
    public string CompanyCode { get; set; }
    public int AccessLevel { get; set; }
    public long? LanguageId { get; set; }
}
