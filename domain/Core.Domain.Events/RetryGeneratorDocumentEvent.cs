/*
 * Carries the same context, data and user import model as the generation request, together with
 * the retry count so far and an optional error message that defaults to null.
 */
using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

// A GenerateDocumentEvent that failed, sent through the five-minute retry queue.
public record RetryGeneratorDocumentEvent : IntegrationEvent
{
    public RetryGeneratorDocumentEvent()
    {
    }

    public RetryGeneratorDocumentEvent(GeneratorContextModel generatorContext, DataImportModel data, EventUserImportModel userImportModel, int retryCount, string errorMessage = null)
    {
        GeneratorContext = generatorContext;
        Data = data;
        UserImportModel = userImportModel;
        RetryCount = retryCount;
        ErrorMessage = errorMessage;
    }

    public GeneratorContextModel GeneratorContext { get; set; }
    public DataImportModel Data { get; set; }
    public EventUserImportModel UserImportModel { get; set; }
    /// <summary>
    /// Stored as the publisher passes it; this record neither increments nor checks it.
    /// </summary>
    public int RetryCount { get; set; }
    public string ErrorMessage { get; set; }
}
