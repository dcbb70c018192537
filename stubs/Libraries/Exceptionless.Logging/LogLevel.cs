// Stand-in for the Exceptionless client library: events are written to the .NET logger.
namespace Exceptionless.Logging;

public enum LogLevel
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warn = 3,
    Error = 4,
    Fatal = 5,
    Off = 6,
}
