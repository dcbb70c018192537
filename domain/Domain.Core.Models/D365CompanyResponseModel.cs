/*
 * The OData envelope: companies arrive inside the value array.
 */
using Newtonsoft.Json;

namespace valdaRia.Domain.Core.Models;

public class D365CompanyResponseModel
{
    [JsonProperty("value")]
    public List<D365Company> Value { get; set; }
}
