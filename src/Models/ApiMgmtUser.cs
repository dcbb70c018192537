using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace valdaRia.Core.Application.Models;

/// <summary>
/// Response object of API Management Users, which allows us to retrieve user information
/// from APIM through Azure.
/// </summary>
public class ApiMgmtUser
{
	[JsonPropertyName("name")]
	public string Name { get; set; }

	[JsonPropertyName("properties")]
	public ApiMgmtUserProperties Properties { get; set; }
}

public class ApiMgmtUserProperties
{
	[JsonPropertyName("firstName")]
	public string FirstName { get; set; }

	[JsonPropertyName("lastName")]
	public string LastName { get; set; }

	[JsonPropertyName("state")]
	public string State { get; set; }

	/// <summary>
	/// Non-nullable: a JSON null here fails deserialization, while a missing field leaves the
	/// default DateTimeOffset.
	/// </summary>
	[JsonPropertyName("registrationDate")]
	public DateTimeOffset RegistrationDate { get; set; }

	[JsonPropertyName("email")]
	public string Email { get; set; }
}
