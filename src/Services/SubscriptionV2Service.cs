/*
 * Wraps the subscription repository with AutoMapper conversion between SubscriptionDto and the
 * Subscription entity, and with structured logging. An update logs the incoming DTO as JSON, maps
 * it to the entity, and logs and returns the repository's boolean result. Reads log a warning and
 * return null when nothing is found; otherwise they map or return the value and log it.
 */
using AutoMapper;
using valdaRia.Core.Domain.Core.Dtos;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services;

public class SubscriptionV2Service : ISubscriptionV2Service
{
    private readonly ILogger<SubscriptionV2Service> _logger;
    private readonly ISubscriptionV2Repository _subscriptionRepo;
    private readonly IMapper _mapper;

    public SubscriptionV2Service(
        ILogger<SubscriptionV2Service> logger,
        ISubscriptionV2Repository subscriptionRepo,
        IMapper mapper
    )
    {
        _logger = logger;
        _subscriptionRepo = subscriptionRepo;
        _mapper = mapper;
    }

    public async Task<bool> UpdateSubscription(SubscriptionDto dto)
    {
        // The whole DTO is serialized into the information log before mapping, so every field it
        // carries appears in the logs.
        var jsonInput = JsonConvert.SerializeObject(dto);
        _logger.LogInformation("[UpdateSubscription] Input SubscriptionDto: {Dto}", jsonInput);

        // The entity sent to the repository is whatever the registered
        // SubscriptionDto-to-Subscription mapping produces.
        var mappedSubscription = _mapper.Map<Subscription>(dto);

        var result = await _subscriptionRepo.UpdateSubscription(mappedSubscription);

        _logger.LogInformation("[UpdateSubscription] Result: {Result}", result);

        return result;
    }

    public async Task<SubscriptionDto?> GetSubscription(string refClientId)
    {
        var subscription = await _subscriptionRepo.GetSubscription(refClientId);
        if (subscription == null)
        {
            _logger.LogWarning("Subscription not found for RefClientId: {RefClientId}", refClientId);
            return null;
        }

        // Only SubscriptionDetails is serialized into the log below, not the whole DTO.
        var subscriptionDto = _mapper.Map<SubscriptionDto>(subscription);

        _logger.LogInformation(
            "GetSubscription result for RefClientId: {RefClientId}, SubscriptionDetails: {SubscriptionDetails}",
            refClientId,
            JsonConvert.SerializeObject(subscriptionDto.SubscriptionDetails));

        return subscriptionDto;
    }

    public async Task<string?> GetItemCodeByPlanCode(string planCode, int type)
    {
        var itemCode = await _subscriptionRepo.GetItemCodeByPlanCode(planCode, type);
        // Both null and an empty string from the repository count as not found and are returned as
        // null, so callers never receive an empty item code.
        if (string.IsNullOrEmpty(itemCode))
        {
            _logger.LogWarning("Item code not found for PlanCode: {PlanCode}, Type: {Type}", planCode, type);
            return null;
        }
        _logger.LogInformation("GetItemCodeByPlanCode result for PlanCode: {PlanCode}, Type: {Type}, ItemCode: {ItemCode}", planCode, type, itemCode);
        return itemCode;
    }
}
