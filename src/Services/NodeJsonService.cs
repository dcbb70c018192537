/*
 * Serializes and deserializes JSON for Node interop with Newtonsoft, writing camel-case property
 * names. Both methods do their work synchronously and wrap the result in a completed task.
 */
using Jering.Javascript.NodeJS;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace valdaRia.Core.Application.Services
{
    public class NodeJsonService : IJsonService
    {
        private readonly JsonSerializer jsonSerializer;

        public NodeJsonService()
        {
            jsonSerializer = JsonSerializer.CreateDefault();
            var resolver = new CamelCasePropertyNamesContractResolver();
            // With this set to false, names given explicitly, such as through JsonProperty, keep
            // their exact spelling instead of being camel-cased.
            resolver.NamingStrategy.OverrideSpecifiedNames = false;
            jsonSerializer.ContractResolver = resolver;
        }

        public ValueTask<T?> DeserializeAsync<T>(Stream stream, CancellationToken cancellationToken = default)
        {
            var jsonTextReader = new JsonTextReader(new StreamReader(stream));
            return new ValueTask<T?>(jsonSerializer.Deserialize<T>(jsonTextReader));
        }

        public Task SerializeAsync<T>(Stream stream, T value, CancellationToken cancellationToken = default)
        {
            var jsonTextWriter = new JsonTextWriter(new StreamWriter(stream));
            jsonSerializer.Serialize(jsonTextWriter, value);
            // Flushing pushes text still held in the writer's buffers into the stream before the
            // method returns.
            jsonTextWriter.Flush();
            return Task.CompletedTask;
        }
    }
}
