/*
 * Message record for a document generation that was given up on. It carries the same context,
 * import data and user import model as GenerateDocumentEvent, plus the retry count reached and the
 * last error text. The empty constructor and public setters let it be rebuilt from serialized
 * data.
 */
using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

// A document generation that failed on every retry.
public record DocumentProcessingDeadLetter : IntegrationEvent
{
    public DocumentProcessingDeadLetter()
    {
    }

    public DocumentProcessingDeadLetter(GeneratorContextModel generatorContext, DataImportModel data, EventUserImportModel userImportModel, int retryCount, string errorMessage)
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
    public int RetryCount { get; set; }
    public string ErrorMessage { get; set; }
}
