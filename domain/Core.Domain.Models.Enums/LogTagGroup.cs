namespace valdaRia.Core.Domain.Models.Enums;

// Exceptionless tags that group the log entries of one feature.
public static class LogTagGroup
{
    public const string D365BCScenario = "D365BCScenario";
    public const string D365BCEventConsumer = "D365BCEventConsumer";
    public const string FlowAccountEventConsumer = "FlowAccountEventConsumer";
    public const string CptCoinPayment = "CptCoinPayment";
}
