namespace valdaRia.Domain.Core.Models;

// A LINE tax invoice request as returned to callers (mapped from JobTaskRequests); being a
// JobTaskRequests, it can be handed to code that updates the request.
public class JobTaskRequestDto : JobTaskRequests
{
}
