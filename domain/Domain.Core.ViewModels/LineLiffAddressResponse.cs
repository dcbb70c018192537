/*
 * The status property is created by its initializer before either constructor body runs. That lets
 * the two-argument constructor set status.Code directly, though it leaves Description unset.
 */
namespace valdaRia.Domain.Core.ViewModels;

// Reply of adding a LINE address; LineLiffAddressService compares status.Code with success.
public class LineLiffAddressResponse
{
    public LineLiffAddressResponse()
    {
    }

    public LineLiffAddressResponse(object data, valdaRia.Domain.Core.Enums.HttpStatusCode code)
    {
        Data = data;
        status.Code = code;
    }

    public LineLiffAddressResponseStatus status { get; set; } = new();
    public object Data { get; set; }

    public class LineLiffAddressResponseStatus
    {
        public valdaRia.Domain.Core.Enums.HttpStatusCode Code { get; set; }
        public string Description { get; set; }
    }
}
