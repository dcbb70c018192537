/*
 * Shape of the primary and secondary key pair read from JSON with camel-case property names.
 */
using System.Text.Json.Serialization;

namespace valdaRia.Core.Application.Models;
public class ApiMgmtSecrets
{
	[JsonPropertyName("primaryKey")]
	public string PrimaryKey { get; set; }

	[JsonPropertyName("secondaryKey")]
	public string SecondaryKey { get; set; }
}
