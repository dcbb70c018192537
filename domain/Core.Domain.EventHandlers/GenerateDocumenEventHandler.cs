/*
 * Three integration events share one generation path: a first attempt starts at retry 0, a retry
 * carries its own count, and a dead letter is only logged. GenerateAsync maps the generator
 * context to an AddTransactionByJobTaskDto and asks the job task service to store the
 * transactions. On failure it publishes a retry with the count raised by one, or, once the count
 * has reached MaxRetry, handles a dead letter in-process instead of publishing one.
 */
using AutoMapper;
using EventBus.Abstractions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.EventHandlers;

// Stores the transactions the generator produced for a job. A failed attempt goes to the
// five-minute retry queue; after MaxRetry retries it becomes a dead letter, which is logged.
public class GenerateDocumenEventHandler :
    IIntegrationEventHandler<GenerateDocumentEvent>,
    IIntegrationEventHandler<RetryGeneratorDocumentEvent>,
    IIntegrationEventHandler<DocumentProcessingDeadLetter>
{
    /// <summary>
    /// With 3, a job gets the first attempt plus retries 1, 2 and 3, and a failure on retry 3
    /// becomes the dead letter carrying RetryCount 3.
    /// </summary>
    public const int MaxRetry = 3;

    private readonly IMapper mapper;
    private readonly IJobTaskService jobTaskService;
    private readonly IEventBus eventBus;
    private readonly ILogger<GenerateDocumenEventHandler> logger;

    public GenerateDocumenEventHandler(IMapper mapper, IJobTaskService jobTaskService, IEventBus eventBus, ILogger<GenerateDocumenEventHandler> logger)
    {
        this.mapper = mapper;
        this.jobTaskService = jobTaskService;
        this.eventBus = eventBus;
        this.logger = logger;
    }

    public Task Handle(GenerateDocumentEvent @event)
    {
        return GenerateAsync(@event.GeneratorContext, @event.Data, @event.UserImportModel, 0);
    }

    public Task Handle(RetryGeneratorDocumentEvent @event)
    {
        return GenerateAsync(@event.GeneratorContext, @event.Data, @event.UserImportModel, @event.RetryCount);
    }

    public Task Handle(DocumentProcessingDeadLetter @event)
    {
        // The job number comes from the context's job task and falls back to its ETaxNo;
        // null-conditional access keeps a missing context from throwing here.
        logger.LogError("Document generation for job {EtaxNo} failed after {RetryCount} retries: {ErrorMessage}",
            @event.GeneratorContext?.JobTask?.EtaxNo ?? @event.GeneratorContext?.ETaxNo, @event.RetryCount, @event.ErrorMessage);
        return Task.CompletedTask;
    }

    private async Task GenerateAsync(GeneratorContextModel context, DataImportModel data, EventUserImportModel userImportModel, int retryCount)
    {
        // Storing adds the new documents to the context's job; a retry carries the job as it came.
        var original = JsonConvert.SerializeObject(context);
        var creationContext = mapper.Map<AddTransactionByJobTaskDto>(context);
        var result = await jobTaskService.AddTransactionsByJobTaskAsync(creationContext, data, userImportModel);
        // A success ends the chain, and no event is published.
        if (result.IsSuccess)
        {
            return;
        }

        logger.LogWarning("Document generation for job {EtaxNo} failed (retry {RetryCount}): {Message}",
            context?.JobTask?.EtaxNo ?? context?.ETaxNo, retryCount, result.Message);

        // The possibly changed context is replaced by a fresh copy built from the snapshot, while
        // data and userImportModel are passed on as the same objects.
        context = JsonConvert.DeserializeObject<GeneratorContextModel>(original);
        if (retryCount < MaxRetry)
        {
            // The retry carries this attempt's failure message along with the raised count.
            await eventBus.PublishAsync(new RetryGeneratorDocumentEvent(context, data, userImportModel, retryCount + 1, result.Message));
        }
        else
        {
            // The dead-letter handler is called directly rather than published, so the job is
            // logged by this process.
            await Handle(new DocumentProcessingDeadLetter(context, data, userImportModel, retryCount, result.Message));
        }
    }
}
