namespace valdaRia.Core.Domain.Core.Enums;

// The status codes LineLiffAddressService compares against: from its namespace the name
// Domain.Core.Enums.HttpStatusCode means this enum, not valdaRia.Domain.Core.Enums.HttpStatusCode.
// Same members and values as that enum. Not added to GlobalUsings.cs, as that would make the
// simple name HttpStatusCode ambiguous in domain files.
public enum HttpStatusCode
{
    OK = 200,
    NoContent = 204,
    BadRequest = 400,
    AccessDenied = 403,
    NotFound = 404,
    Error412_InvalidData = 412,
    InternalServerError = 500,

    Successfully = 1000,
    HttpStatusCodeSuccess = 1001,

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

    GenerateTokenLimit = 4001,
    ApiKeyInvalid = 4002,
    InActiveApiKeyFail = 4003,

    UploadDirectoryNotFound = 5001,
    NoWritePermission = 5002,
    UploadedFileNotSupport = 5003,

    V6InvalidInput = 6001
}
