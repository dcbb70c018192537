// Stand-in for the Gofive RabbitMail client library: sends mail through the RabbitMail HTTP API (messages/send).
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Gofive.RabbitMail.Client.Common;

// Delivery status a RabbitMail callback reports; read from JSON as name or number.
[JsonConverter(typeof(StringEnumConverter))]
public enum RabbitMailStatus
{
    Delivered,
    HardBounce,
    Discarded,
}
