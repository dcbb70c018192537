namespace valdaRia.Domain.Core.Constants;

// The module a document import or a charge comes from. Web modules act for the signed-in user
// (bearer token of the request); the others use the service's own API key.
public static class ModuleConstants
{
    public const string Web = "Web";
    public const string WebExcel = "WebExcel";
    public const string OpenApi = "OpenApi";
    public const string D365BusinessCentral = "D365BusinessCentral";
    public const string FlowAccount = "FlowAccount";

    public static readonly IReadOnlyCollection<string> ModulesFromWeb = new[] { Web, WebExcel };
}
