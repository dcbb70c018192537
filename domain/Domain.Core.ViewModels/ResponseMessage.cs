/*
 * Wraps every API reply in a status that starts at OK. The data constructor copies the code and
 * message of a ResponseErrorMessage into that status. Any other payload, including a
 * ResponseError, leaves the status at OK.
 */
namespace valdaRia.Domain.Core.ViewModels;

// The common API reply: Data holds the payload, or a ResponseErrorMessage / ResponseError on failure.
public class ResponseMessage
{
    public ResponseMessage()
    {
    }

    public ResponseMessage(object data)
    {
        Data = data;
        // Only a ResponseErrorMessage changes the status, so a reply carrying a ResponseError list
        // still reports OK.
        if (data is ResponseErrorMessage error)
        {
            status.Code = error.Code;
            status.Description = error.Message;
        }
    }

    /// <summary>
    /// Created with the object, so the data constructor can write into it without a null check.
    /// </summary>
    public ResponseStatus status { get; set; } = new();
    public object Data { get; set; }

    public class ResponseStatus
    {
        public valdaRia.Domain.Core.Enums.HttpStatusCode Code { get; set; } = valdaRia.Domain.Core.Enums.HttpStatusCode.OK;
        public string Description { get; set; }
    }

    public class ResponseErrorMessage
    {
        public ResponseErrorMessage()
        {
        }

        public ResponseErrorMessage(valdaRia.Domain.Core.Enums.HttpStatusCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public valdaRia.Domain.Core.Enums.HttpStatusCode Code { get; set; }
        public string Message { get; set; }
    }

    public class ResponseError
    {
        /// <summary>
        /// Starts as an empty list, so a new ResponseError has no errors until some are added.
        /// </summary>
        public List<MessageError> Errors { get; set; } = new();
    }

    public class MessageError
    {
        public string SubCode { get; set; }
        public string Description { get; set; }
    }
}
