// Stand-in for the Exceptionless client library: events are written to the .NET logger.
namespace Exceptionless;

public static class ExceptionlessExtensions
{
    public static EventBuilder ToExceptionless(this Exception exception) =>
        ExceptionlessClient.Default.CreateException(exception);
}
