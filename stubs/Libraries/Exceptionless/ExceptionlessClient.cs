// Stand-in for the Exceptionless client library: events are written to the .NET logger.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using LogLevel = Exceptionless.Logging.LogLevel;

namespace Exceptionless;

public class ExceptionlessClient
{
    private static ILogger logger = NullLogger.Instance;

    public static ExceptionlessClient Default { get; } = new();

    /// <summary>
    /// Where submitted events go. The host sets it, e.g.
    /// <c>ExceptionlessClient.Logger = loggerFactory.CreateLogger("Exceptionless")</c>; default: no output.
    /// </summary>
    public static ILogger Logger
    {
        get => logger;
        set => logger = value ?? NullLogger.Instance;
    }

    public EventBuilder CreateLog(string message) => CreateLog(null, message, LogLevel.Info);

    public EventBuilder CreateLog(string message, LogLevel level) => CreateLog(null, message, level);

    public EventBuilder CreateLog(string source, string message) => CreateLog(source, message, LogLevel.Info);

    public EventBuilder CreateLog(string source, string message, LogLevel level) =>
        new(EventBuilder.LogType) { Source = source, Message = message, Level = level };

    public EventBuilder CreateFeatureUsage(string feature) =>
        new(EventBuilder.FeatureUsageType) { Source = feature, Message = feature, Level = LogLevel.Info };

    public EventBuilder CreateException(Exception exception) =>
        new(EventBuilder.ErrorType) { Exception = exception, Message = exception?.Message, Level = LogLevel.Error };
}
