/*
 * Message record pairing a generator context with its import data and an optional user import
 * model; the empty constructor and public setters let it be rebuilt from serialized data.
 */
using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

// The generator's request to store the transactions of a job.
public record GenerateDocumentEvent : IntegrationEvent
{
    public GenerateDocumentEvent()
    {
    }

    public GenerateDocumentEvent(GeneratorContextModel generatorContext, DataImportModel data, EventUserImportModel userImportModel = null)
    {
        GeneratorContext = generatorContext;
        Data = data;
        // Left null when the caller omits it.
        UserImportModel = userImportModel;
    }

    public GeneratorContextModel GeneratorContext { get; set; }
    public DataImportModel Data { get; set; }
    public EventUserImportModel UserImportModel { get; set; }
}
