/*
 * Shares its name with System.Net.HttpStatusCode, so the name must be qualified where both
 * namespaces are imported. Only the API-key members carry Description text for
 * EnumExtensions.GetDescription; every other member yields its name.
 */
using System.ComponentModel;

namespace valdaRia.Domain.Core.Enums;

// Status codes of ResponseMessage: HTTP codes, then application codes grouped by area.
public enum HttpStatusCode
{
    OK = 200,
    NoContent = 204,
    BadRequest = 400,
    AccessDenied = 403,
    NotFound = 404,
    Error412_InvalidData = 412,
    InternalServerError = 500,

    /// <summary>
    /// From 1000 up the values are application codes grouped by thousands: general, data, company,
    /// API key, upload, then input.
    /// </summary>
    Successfully = 1000,
    HttpStatusCodeSuccess = 1001,

    /// <summary>
    /// Repeats 400 and 404 in the 1400 range, so BAD_REQUEST and BadRequest are distinct values.
    /// </summary>
    BAD_REQUEST = 1400,
    INVALID = 1401,
    MissingParameters = 1402,
    RequestValidateFailed = 1403,
    NOT_FOUND = 1404,

    DataNotFound = 2001,
    DocumentNotFinds = 2002,
    HttpStatusCodeNoData = 2003,
    DocumentError = 2004,
    TemplateFileNotFound = 2005,

    CompanyNotFound = 3001,
    CompanyRequired = 3002,
    CompanyNotAvailable = 3003,

    [Description("The number of API keys has reached its limit.")]
    GenerateTokenLimit = 4001,
    [Description("The API key is invalid.")]
    ApiKeyInvalid = 4002,
    [Description("The API key could not be deactivated.")]
    InActiveApiKeyFail = 4003,

    UploadDirectoryNotFound = 5001,
    NoWritePermission = 5002,
    UploadedFileNotSupport = 5003,

    V6InvalidInput = 6001
}
