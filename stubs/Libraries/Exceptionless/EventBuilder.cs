// Stand-in for the Exceptionless client library: events are written to the .NET logger.
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LogLevel = Exceptionless.Logging.LogLevel;
using MsLogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Exceptionless;

/// <summary>
/// One event being built (log, feature usage or error); <see cref="Submit"/> writes it to
/// <see cref="ExceptionlessClient.Logger"/>.
/// </summary>
public class EventBuilder
{
    public const string LogType = "log";
    public const string FeatureUsageType = "usage";
    public const string ErrorType = "error";

    private const int MaxValueLength = 4000;

    private static readonly JsonSerializerSettings DataSerializerSettings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        // Members that cannot be read (streams, disposed objects, ...) are skipped.
        Error = (_, args) => args.ErrorContext.Handled = true,
    };

    public EventBuilder(string type)
    {
        Type = type;
    }

    public string Type { get; }

    public string Source { get; set; }

    public string Message { get; set; }

    public LogLevel Level { get; set; }

    public Exception Exception { get; set; }

    public ISet<string> Tags { get; } = new SortedSet<string>(StringComparer.Ordinal);

    public IDictionary<string, object> Data { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

    public EventBuilder AddTags(params string[] tags)
    {
        if (tags != null)
        {
            foreach (var tag in tags)
            {
                if (!string.IsNullOrWhiteSpace(tag))
                {
                    Tags.Add(tag.Trim());
                }
            }
        }

        return this;
    }

    /// <summary>Attaches an object, under <paramref name="name"/> or else its type name.</summary>
    public EventBuilder AddObject(object data, string name = null)
    {
        if (data == null)
        {
            return this;
        }

        if (string.IsNullOrEmpty(name))
        {
            var typeName = data.GetType().Name;
            name = typeName.Contains('<') ? "Object" : typeName;
        }

        Data[UniqueKey(name)] = data;
        return this;
    }

    public EventBuilder SetProperty(string name, object value)
    {
        if (!string.IsNullOrEmpty(name))
        {
            Data[name] = value;
        }

        return this;
    }

    public EventBuilder SetMessage(string message)
    {
        Message = message;
        return this;
    }

    /// <summary>
    /// Unlike the Exceptionless client, which queues the event and sends it to the Exceptionless
    /// server in the background, this stub writes one log entry at once, on the calling thread. It
    /// drops the event without trace when its level is Off (mapped to None) or when the logger has
    /// that level disabled.
    /// </summary>
    public EventBuilder Submit()
    {
        var level = ToMicrosoftLevel(Level);
        var logger = ExceptionlessClient.Logger;
        if (level == MsLogLevel.None || !logger.IsEnabled(level))
        {
            return this;
        }

        var data = Data.Count == 0
            ? string.Empty
            : string.Join("; ", Data.Select(pair => $"{pair.Key}={Describe(pair.Value)}"));

        logger.Log(level, Exception,
            "Exceptionless {EventType} [{Source}] {Message} Tags: {Tags} Data: {Data}",
            Type, Source, Message ?? Exception?.Message, string.Join(", ", Tags), data);
        return this;
    }

    private string UniqueKey(string name)
    {
        var key = name;
        for (var i = 2; Data.ContainsKey(key); i++)
        {
            key = $"{name} ({i})";
        }

        return key;
    }

    private static string Describe(object value)
    {
        if (value == null)
        {
            return "null";
        }

        string text;
        if (value is string s)
        {
            text = s;
        }
        else if (value.GetType().IsPrimitive || value is decimal or DateTime or DateTimeOffset or Guid or Enum)
        {
            text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            try
            {
                text = JsonConvert.SerializeObject(value, DataSerializerSettings);
            }
            catch (Exception)
            {
                text = value.ToString();
            }
        }

        return text.Length > MaxValueLength ? text[..MaxValueLength] + "..." : text;
    }

    private static MsLogLevel ToMicrosoftLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => MsLogLevel.Trace,
        LogLevel.Debug => MsLogLevel.Debug,
        LogLevel.Info => MsLogLevel.Information,
        LogLevel.Warn => MsLogLevel.Warning,
        LogLevel.Error => MsLogLevel.Error,
        LogLevel.Fatal => MsLogLevel.Critical,
        _ => MsLogLevel.None,
    };
}
