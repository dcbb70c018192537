/*
 * Estimates and charges the coin cost of creating documents and sending SMS against a client's
 * subscription. `GetCompanyWithSubscriptionAsync` resolves the company and its subscription,
 * checking the local subscription service first and falling back to a remote client portal call.
 * `CalculateExceededCost` and `CalculateTieredCoins` then price only the documents beyond the
 * plan's transaction limit, and `GetSmsCountAsync` counts documents whose seller profile has SMS
 * enabled. The preview methods only report costs. `CalculateAndPay` runs `TransactionCalculate`,
 * then `CreatePaymentItemList`, then the private `SendItemsToPay`, and the cached
 * `_subscriptionDto` carries the subscription from the first step to the second.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using AutoMapper;
using valdaRia.Core.Domain.Core.Dtos;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Domain.Core.Constants;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace valdaRia.Core.Application.Services;
/// <summary>
/// Talks to the client portal in two ways: over HTTP with the caller's bearer token or an API key,
/// and through `IClientPortalService` when there is no web request context.
/// </summary>
public class CoinService : ICoinService
{
    private readonly IMapper _mapper;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICompanyProfileRepository _companyProfileRepository;
    private readonly IMasterTypeRepository _masterTypeRepository;
    private readonly AppSettings _appSettings;
    private readonly IClientPortalService clientPortalService;
    private readonly ISubscriptionV2Service subscriptionService;
    private readonly ITransactionRepository transactionRepository;
    private readonly ILogger<CoinService> _logger;
    /// <summary>
    /// Holds the subscription last loaded by `TransactionCalculate` or `CreatePaymentItemList`, so
    /// calling those two in order on one instance reuses it instead of loading it again. Once set,
    /// it is never cleared on this instance.
    /// </summary>
    private SubscriptionDto? _subscriptionDto;

    public CoinService(IMapper mapper, IHttpContextAccessor httpContextAccessor, IHttpClientFactory httpClientFactory,
        IOptions<AppSettings> options, ICompanyRepository companyRepository, ICompanyProfileRepository companyProfileRepository,
        IMasterTypeRepository masterTypeRepository, IClientPortalService clientPortalService, ISubscriptionV2Service subscriptionService,
        ITransactionRepository transactionRepository, ILogger<CoinService> logger)
    {
        _mapper = mapper;
        _httpContextAccessor = httpContextAccessor;
        _httpClientFactory = httpClientFactory;
        // Reads the options snapshot once, so later changes to `AppSettings` are not seen by this
        // instance.
        _appSettings = options.Value;
        _companyRepository = companyRepository;
        _companyProfileRepository = companyProfileRepository;
        _masterTypeRepository = masterTypeRepository;
        this.clientPortalService = clientPortalService;
        this.subscriptionService = subscriptionService;
        this.transactionRepository = transactionRepository;
        _logger = logger;
    }

    /// <summary>
    /// Returns the remote "current subscription", or null when it cannot be obtained. That covers
    /// missing prerequisites, a non-success HTTP status, and any exception, which is reported to
    /// Exceptionless instead of being thrown.
    /// </summary>
    public async Task<ServiceResponseViewModel<CurrentSubscriptionModel>?> GetCurrentSubscriptionAsync(valdaRia.Domain.Core.Models.Company company, string module, CancellationToken cancellationToken)
    {
        try
        {
            // Without an HTTP context, or for a module not in `ModulesFromWeb`, there is no user
            // token to forward, so the internal service path is used instead.
            if (_httpContextAccessor.HttpContext == null || !ModuleConstants.ModulesFromWeb.Contains(module))
            {
                // The internal path needs both a client id and a configured portal API key; if
                // either is missing it returns null rather than calling out.
                if (!company.RefClientId.HasValue || string.IsNullOrWhiteSpace(_appSettings.ClientPortalApiKey))
                {
                    return null;
                }

                // Call service function
                return await clientPortalService.GetCurrentSubscriptionInternalAsync(company.RefClientId.Value, cancellationToken);
            }

            var httpClient = _httpClientFactory.CreateClient("ClientPortalClient");
            httpClient.DefaultRequestHeaders.Add("x-appname", "valdaria");
            // Forwards the caller's own Authorization header value, matched case-insensitively on
            // the "bearer " prefix, so the portal sees the end user's identity.
            var accessToken = _httpContextAccessor.HttpContext.Request.Headers["Authorization"].FirstOrDefault(h => h.StartsWith("bearer ", StringComparison.InvariantCultureIgnoreCase));
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Replace("Bearer ", ""));
            var response = await httpClient.GetAsync($"Subscriptions/current?productId={104}", cancellationToken);

            // A failed status is treated the same as "no subscription", which callers read as
            // inactive.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var parsed = JObject.Parse(content);
            // The body is deserialized into the shared `ServiceResponseViewModel` envelope;
            // callers read `Data` and ignore the status inside it.
            return parsed.ToObject<ServiceResponseViewModel<CurrentSubscriptionModel>>();
        }
        catch (Exception ex)
        {
            // Swallowing the exception keeps preview and payment flows running; they see null and
            // report an inactive or failed result.
            ex.ToExceptionless().AddTags("Client Portal Subscription").Submit();
            return null;
        }
    }

    /// <summary>
    /// Returns (null, null) when the company code is unknown. It returns (company, null) when
    /// neither the local service nor the portal yields a subscription.
    /// </summary>
    private async Task<(valdaRia.Domain.Core.Models.Company? company, SubscriptionDto? subscription)> GetCompanyWithSubscriptionAsync(string companyCode, string module, CancellationToken ct)
    {
        var company = await _companyRepository.GetByCompanyCode(companyCode);
        if (company == null)
            return (null, null);

        // The local subscription store is keyed by the client id as a string; a company without
        // `RefClientId` passes null here.
        var subscription = await subscriptionService.GetSubscription(company.RefClientId?.ToString());
        if (subscription == null)
        {
            // This fallback runs only when the local store has nothing.
            var resp = await GetCurrentSubscriptionAsync(company, module, ct);
            if (resp?.Data != null)
            {
                var transaction = resp.Data.Transaction;
                // Builds a `SubscriptionDto` from the portal shape. When the portal sends no
                // transaction block, the limit becomes 0, `CoinPerTrans` becomes 0 and `SmsCoin`
                // becomes 2. The initializer sets no `CoinVolume`, so pricing for this DTO uses
                // the flat per-transaction rate.
                subscription = new SubscriptionDto
                {
                    RefClientId = company.RefClientId?.ToString(),
                    PlanCode = resp.Data.SubscriptionItem?.Plan?.PlanCode,
                    LimitTransaction = transaction?.TransactionLimit ?? 0,
                    StatusId = resp.Data.Status,
                    StartDate = resp.Data.StartDate,
                    EndDate = resp.Data.EndDate,
                    SubscriptionDetails = new SubscriptionDetailDto
                    {
                        SmsCoin = transaction?.CoinPerSms ?? 2m,
                        CoinPerTrans = transaction?.CoinPerTrans ?? 0m
                    }
                };
            }
        }

        return (company, subscription);
    }

    /// <summary>
    /// Works out how many of the new documents fall beyond the limit and what they cost. Only
    /// positions after the limit are priced. For example, current=90, new=30, limit=100 gives
    /// excess=20, exceeded=min(30,20)=20, total=120 and start=101, so positions 101–120 are priced.
    /// </summary>
    private (int exceededCount, decimal coinAmount) CalculateExceededCost(int currentCount, int newCount, int limit, List<SubscriptionCoinVolumeDto>? tiers, decimal flatCoinPerTrans = 0)
    {
        // The excess can be negative when still under the limit, for example 10+5−100=−85. The Max
        // clamps that to 0, and the Min stops the count from going above the new batch size when
        // the limit was already passed before this batch.
        var excess = currentCount + newCount - limit;
        var exceededCount = Math.Min(newCount, Math.Max(0, excess));
        if (exceededCount == 0)
            return (0, 0);

        // `startPosition` is the first over-limit position. For current=120, new=5, limit=100,
        // exceeded=5 and positions 121–125 are priced.
        var totalCount = currentCount + newCount;
        var startPosition = totalCount - exceededCount + 1;

        // When tiers are present they take precedence and `flatCoinPerTrans` is ignored; with no
        // tiers, each exceeded document costs the flat rate.
        var coinAmount = tiers is { Count: > 0 }
            ? CalculateTieredCoins(startPosition, totalCount, tiers)
            : exceededCount * flatCoinPerTrans;

        return (exceededCount, coinAmount);
    }

    /// <summary>
    /// Counts how many of the given documents belong to sellers whose profile under this company
    /// has `IsSendSms` set. It returns null when a web-module tax id has an unexpected length, and
    /// callers treat that as failure.
    /// </summary>
    private async Task<int?> GetSmsCountAsync(valdaRia.Domain.Core.Models.Company company, IEnumerable<(string taxId, int count)> taxIdGroups, string module, CancellationToken ct)
    {
        var profiles = await _companyProfileRepository.GetByMainCompanyGuid(company.GuId);
        // Profiles sharing a `TaxId` are merged, and SMS counts as enabled if any one of them has
        // it on.
        var smsByCompanyCode = profiles
            .Where(p => p.TaxId != null)
            .GroupBy(p => p.TaxId!)
            .ToDictionary(g => g.Key, g => g.Any(p => p.IsSendSms == true));

        // Web modules send an 18-character tax id whose first 13 characters match the profile
        // `TaxId`; other modules send the `TaxId` directly.
        var isFromWeb = ModuleConstants.ModulesFromWeb.Contains(module);
        var smsCount = 0;

        // Merges repeated tax ids by summing their counts, so callers may pass duplicates.
        var query = taxIdGroups
            .GroupBy(g => g.taxId)
            .Select(g => (taxId: g.Key, count: g.Sum(x => x.count)));

        foreach (var (taxId, count) in query)
        {
            string key;
            if (isFromWeb)
            {
                // One malformed id aborts the whole count instead of skipping that seller.
                if (taxId.Length != 18)
                    return null;
                // Takes the first 13 characters of the 18-character id as the lookup key.
                key = taxId[..13];
            }
            else
            {
                key = taxId;
            }

            // Tax ids with no matching profile add nothing.
            if (smsByCompanyCode.TryGetValue(key, out var sendSms) && sendSms)
            {
                smsCount += count;
            }
        }

        // A result of 0 means no SMS will be charged, which is a different outcome from null
        // (invalid input).
        return smsCount;
    }

    /// <summary>
    /// Previews the coin cost of creating `count` documents for one seller. Any failure, including
    /// an inactive or missing subscription or a bad tax id, comes back as `IsSubscriptionActive =
    /// false` rather than an exception.
    /// </summary>
    public async Task<PreCreateDocumentModalDto> GetPreCreateDocumentModal(string companyCode, string sellerTaxId
        , string module, CancellationToken ct, int count = 1)
    {
        try
        {
            var (company, subscription) = await GetCompanyWithSubscriptionAsync(companyCode, module, ct);
            if (company == null || subscription == null)
                return new PreCreateDocumentModalDto { IsSubscriptionActive = false };

            // Only these two status ids are treated as active; every other status returns the
            // inactive preview.
            var isActive = subscription.StatusId is 11001 or 11003;
            if (!isActive)
                return new PreCreateDocumentModalDto { IsSubscriptionActive = false };

            // Counts transactions already used in the subscription's date window; this is the
            // `currentCount` that decides where the new documents fall relative to the limit.
            var currentTransactionCount = (await transactionRepository.GetTransactionCountAsync(new TransactionReportRequestModel
            {
                ClientId = company.RefClientId ?? 0,
                StartDate = subscription.StartDate,
                EndDate = subscription.EndDate
            })).JobQty;

            // The exceeded count is discarded because only the coin figure is shown. For example,
            // 99 used with limit 100 and count=1 is still within the limit and costs 0.
            var (_, coinForDoc) = CalculateExceededCost(
                currentTransactionCount,
                count,
                subscription.LimitTransaction,
                subscription.SubscriptionDetails?.CoinVolume,
                subscription.SubscriptionDetails?.CoinPerTrans ?? 0m);

            // Uses the same SMS rule as charging, with a single (seller, count) entry.
            var smsCount = await GetSmsCountAsync(company, [(sellerTaxId, count)], module, ct);
            if (smsCount == null)
                return new PreCreateDocumentModalDto { IsSubscriptionActive = false };

            // SMS is charged per document at the plan's `SmsCoin`; for example, 3 documents at 2
            // coins each gives 6.
            var smsCoin = smsCount > 0
                ? smsCount.Value * (subscription.SubscriptionDetails?.SmsCoin ?? 0m)
                : 0m;

            var totalRequired = coinForDoc + smsCoin;

            // A balance lookup failure only logs and leaves the balance at 0, so the preview is
            // still returned.
            decimal coinBalance = 0;
            try
            {
                coinBalance = await FetchCoinBalanceByRefClientIdAsync(company.RefClientId ?? 0, ct);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().SetMessage($"Failed to fetch coin balance - CompanyCode: {companyCode}")
                    .AddTags("Client Portal Coin").Submit();
            }

            // `TotalCoinNeeded` can be compared against `CoinBalance` by the caller; this method
            // does not check that the balance is enough.
            return new PreCreateDocumentModalDto
            {
                IsSubscriptionActive = true,
                ProfileHasSms = smsCount > 0,
                CoinForDocument = coinForDoc,
                CoinForSms = smsCoin,
                TotalCoinNeeded = totalRequired,
                CoinBalance = coinBalance
            };
        }
        catch (Exception ex)
        {
            // Any other exception is reported and presented as an inactive subscription.
            ex.ToExceptionless().AddTags("Client Portal Coin").Submit();
            return new PreCreateDocumentModalDto { IsSubscriptionActive = false };
        }
    }

    /// <summary>
    /// Previews costs for an Excel batch with several sellers, each priced in list order against a
    /// running transaction count. Unlike the single-document preview, it keys SMS by profile
    /// `CompanyCode` rather than `TaxId`, and it does not catch exceptions outside the balance
    /// lookup.
    /// </summary>
    public async Task<PreCreateDocumentExcelResponseDto>
        GetPreCreateDocumentExcelAsync(string companyCode, IEnumerable<SellerCompanyCodeWithCount> sellers, string module, CancellationToken cancellationToken)
    {
        // Normalizes each seller code, for example expanding a bare "AB12345" to "AB123450001", so
        // it matches profile company codes.
        var sellerList = sellers.Select(s => new SellerCompanyCodeWithCount
        {
            CompanyCode = NormalizeBranchCompanyCode(s.CompanyCode),
            Count = s.Count
        }).ToList();

        // Used only for the unknown-company response; duplicates in `sellerList` are still priced
        // separately below.
        var companyCodeList = sellerList.Select(s => s.CompanyCode).Distinct().ToList();

        var (company, subscription) = await GetCompanyWithSubscriptionAsync(companyCode, module, cancellationToken);

        // For an unknown company, each distinct seller code is returned as inactive with zero
        // totals.
        if (company == null)
        {
            return new PreCreateDocumentExcelResponseDto
            {
                CoinBalance = 0,
                TotalCoinNeeded = 0,
                Sellers = companyCodeList.Select(code => new PreCreateDocumentExcelDto
                {
                    CompanyCode = code,
                    IsSubscriptionActive = false
                }).ToList()
            };
        }

        // A missing subscription and a non-active status are handled the same way.
        var isSubscriptionActive = subscription is not null && (subscription.StatusId == 11001 || subscription.StatusId == 11003);

        var currentTxCount = 0;
        if (isSubscriptionActive)
        {
            var txCount = await transactionRepository.GetTransactionCountAsync(new TransactionReportRequestModel
            {
                ClientId = company.RefClientId ?? 0,
                StartDate = subscription!.StartDate,
                EndDate = subscription.EndDate
            });
            currentTxCount = txCount.JobQty;
        }

        // Profiles are loaded even when inactive, but are then only used for SMS flags on active
        // paths.
        var profiles = await _companyProfileRepository.GetByMainCompanyGuid(company.GuId);

        var coinPerSms = subscription?.SubscriptionDetails?.SmsCoin ?? 0m;
        var flatCoinPerTrans = subscription?.SubscriptionDetails?.CoinPerTrans ?? 0m;
        var limitTransaction = subscription?.LimitTransaction ?? 0;
        var tiers = subscription?.SubscriptionDetails?.CoinVolume;

        var totalNewDocs = sellerList.Sum(s => s.Count);

        // Quick lookup: does the profile exist and has SMS enabled?
        var smsByCompanyCode = profiles
            .Where(p => p.CompanyCode != null)
            .GroupBy(p => p.CompanyCode!)
            .ToDictionary(g => g.Key, g => g.Any(p => p.IsSendSms == true));

        // Used only to decide whether a balance lookup is worth doing.
        bool anyProfileHasSms = sellerList.Any(s =>
            smsByCompanyCode.TryGetValue(s.CompanyCode, out var smsEnabled) && smsEnabled);

        // Compares the whole batch against the limit; the per-seller split is done later.
        var exceedsLimit = isSubscriptionActive && (currentTxCount + totalNewDocs) > limitTransaction;

        decimal coinBalance = 0;
        // The balance is fetched only when something may cost coins; otherwise the response
        // reports a balance of 0.
        if (isSubscriptionActive && (exceedsLimit || anyProfileHasSms))
        {
            try
            {
                coinBalance = await FetchCoinBalanceByRefClientIdAsync(company.RefClientId ?? 0, cancellationToken);
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().SetMessage($"[GetPreCreateDocumentExcelAsync] Failed to fetch coin balance - CompanyCode: {companyCode}").AddTags("Client Portal Coin").Submit();
            }
        }

        // Advances across sellers so that earlier rows use up the remaining quota first. For
        // current=95 and limit=100, seller A with 3 docs costs 0 (running total 98). Seller B with
        // 4 docs then has 2 exceeded, at positions 101–102.
        int runningTxCount = currentTxCount;

        // The lambda mutates `runningTxCount`, so the `ToList` here makes it run exactly once, in
        // list order. The `Sum` below reads the materialized list and does not run it again.
        var responses = sellerList.Select((seller) =>
        {
            if (!isSubscriptionActive)
            {
                return new PreCreateDocumentExcelDto
                {
                    CompanyCode = seller.CompanyCode,
                    IsSubscriptionActive = false
                };
            }

            var hasSms = smsByCompanyCode.TryGetValue(seller.CompanyCode, out var smsEnabled) && smsEnabled;
            // Each seller's price depends on the sellers before it, so reordering `sellerList`
            // moves the charges between sellers.
            var (_, coinForDoc) = CalculateExceededCost(runningTxCount, seller.Count, limitTransaction, tiers, flatCoinPerTrans);
            var coinForSms = hasSms ? coinPerSms * seller.Count : 0m;
            var totalPerSeller = coinForDoc + coinForSms;

            // Advances after pricing so that the next seller starts after this seller's positions.
            runningTxCount += seller.Count;

            return new PreCreateDocumentExcelDto
            {
                CompanyCode = seller.CompanyCode,
                IsSubscriptionActive = true,
                ProfileHasSms = hasSms,
                CoinForDocument = coinForDoc,
                CoinForSms = coinForSms,
                TotalCoinPerCompany = totalPerSeller
            };
        }).ToList();

        // `TotalCoinNeeded` is the sum of the per-seller totals, which include both document and
        // SMS coins.
        return new PreCreateDocumentExcelResponseDto
        {
            CoinBalance = coinBalance,
            TotalCoinNeeded = responses.Sum(s => s.TotalCoinPerCompany),
            Sellers = responses
        };
    }

    /// <summary>
    /// Builds the payment request for an import. Item code 1 carries a document cost already in
    /// coins; item code 2 carries an SMS count that `CreatePaymentItemList` later converts to
    /// coins. It also caches the subscription in `_subscriptionDto` for that later step.
    /// </summary>
    public async Task<CoinCalculateModel> TransactionCalculate(string companyCode, DataImportModel model, string module, CancellationToken cancellationToken)
    {
        try
        {
            var (company, currentSubscription) = await GetCompanyWithSubscriptionAsync(companyCode, module, cancellationToken);
            if (company == null)
            {
                return new CoinCalculateModel { IsSuccess = false };
            }

            if (currentSubscription == null)
            {
                _logger.LogError("TransactionCalculate - Subscription not found - CompanyCode: {CompanyCode}, RefClientId: {RefClientId}",
                    companyCode, company.RefClientId);
                return new CoinCalculateModel { IsSuccess = false };
            }

            // Sets the shared cache that `CreatePaymentItemList` reads, so that step prices with
            // the same subscription used here.
            _subscriptionDto = currentSubscription;
            int transactionBalance = currentSubscription.LimitTransaction;

            // Counts documents per seller tax id across every delivery model; the same grouped
            // list drives both the document count and the SMS count.
            var taxIdGroups = model.DeliveryModels
                .SelectMany(d => d.Documents)
                .Select(d => d.Header.SellerTradeParty.TaxId)
                .GroupBy(t => t)
                .Select(g => (taxId: g.Key, count: g.Count()))
                .ToList();

            CoinPaymentRequestModel requestModel = new()
            {
                ItemCodes = new()
            };
            var remarks = new List<string>();

            // The total number of documents being created, which is the `newCount` passed to
            // `CalculateExceededCost`.
            var createTransactionCount = taxIdGroups.Sum(g => g.count);

            var currentTransactionCount = (await transactionRepository.GetTransactionCountAsync(new TransactionReportRequestModel
            {
                ClientId = company.RefClientId ?? 0,
                StartDate = currentSubscription.StartDate,
                EndDate = currentSubscription.EndDate
            })).JobQty;

            // For example, 90 used, 30 new and limit 100 gives exceededCount=20, and
            // `totalCoinAmount` is the tier or flat price of positions 101–120.
            var (exceededCount, totalCoinAmount) = CalculateExceededCost(
                currentTransactionCount,
                createTransactionCount,
                transactionBalance,
                currentSubscription.SubscriptionDetails?.CoinVolume,
                currentSubscription.SubscriptionDetails?.CoinPerTrans ?? 0m);

            _logger.LogInformation("TransactionCalculate - Transaction count - CompanyCode: {CompanyCode}, CreateCount: {CreateCount}, CurrentCount: {CurrentCount}, Limit: {Limit}, ExceededCount: {ExceededCount}",
                companyCode, createTransactionCount, currentTransactionCount, transactionBalance, exceededCount);

            // A document charge item is added only when documents are over the limit and the price
            // is positive. Over-limit documents priced at 0 only log a warning and are not
            // charged.
            if (exceededCount > 0 && totalCoinAmount > 0)
            {
                requestModel.ItemCodes.Add(new CoinPaymentItem
                {
                    ItemCode = 1,
                    Amount = totalCoinAmount
                });
                _logger.LogInformation("TransactionCalculate - Coin payment item - CompanyCode: {CompanyCode}, ExceededCount: {ExceededCount}, TotalCoinAmount: {TotalCoinAmount}",
                    companyCode, exceededCount, totalCoinAmount);
                remarks.Add($"Create Document x{exceededCount} ({totalCoinAmount} coins)");
            }
            else if (exceededCount > 0 && totalCoinAmount <= 0)
            {
                _logger.LogWarning("TransactionCalculate - Exceeded count > 0 but totalCoinAmount is 0 - skipping charge. CoinVolume tiers may not be configured. CompanyCode: {CompanyCode}, ExceededCount: {ExceededCount}, TotalCoinAmount: {TotalCoinAmount}, PlanCode: {PlanCode}",
                    companyCode, exceededCount, totalCoinAmount, currentSubscription.PlanCode);
            }

            // A null SMS count fails the whole calculation, even if a document charge was already
            // prepared.
            var smsCount = await GetSmsCountAsync(company, taxIdGroups, module, cancellationToken);
            if (smsCount == null)
            {
                return new CoinCalculateModel { IsSuccess = false };
            }

            if (smsCount > 0)
            {
                // The amount is the number of SMS messages, not coins; for example, 5 SMS stays 5
                // here and becomes 5 × `SmsCoin` in `CreatePaymentItemList`.
                requestModel.ItemCodes.Add(new CoinPaymentItem
                {
                    ItemCode = 2,
                    Amount = smsCount.Value
                });
                // The remark shows the SMS cost in coins, for example "Send SMS x5 (10 coins)" at
                // 2 coins each.
                remarks.Add($"Send SMS x{smsCount} ({smsCount * (_subscriptionDto.SubscriptionDetails?.SmsCoin ?? 0m)} coins)");
            }

            // Remarks are joined with ", "; with no items the remark is empty and `ItemCodes` is
            // empty.
            requestModel.Remark = string.Join(", ", remarks);

            return new CoinCalculateModel
            {
                IsSuccess = true,
                RequestModel = requestModel
            };
        }
        catch (Exception ex)
        {
            ex.ToExceptionless().AddTags("Client Portal Coin", "Client Portal Transaction").Submit();
            // Returns a default-constructed model, which callers read through `IsSuccess`.
            return new CoinCalculateModel();
        }
    }

    /// <summary>
    /// Turns abstract item codes into portal payment lines. It is all-or-nothing: one item that
    /// cannot be mapped or priced makes the whole result null.
    /// </summary>
    public async Task<List<CoinPaymentClientPortalItem>?> CreatePaymentItemList(string companyCode,
        CoinPaymentRequestModel payRequest, string module, CancellationToken cancellationToken)
    {
        try
        {
            // Reuses the subscription cached by `TransactionCalculate` when that ran first on this
            // instance; otherwise it loads one.
            if (_subscriptionDto == null)
            {
                var (_, sub) = await GetCompanyWithSubscriptionAsync(companyCode, module, cancellationToken);
                if (sub == null)
                {
                    _logger.LogError("CreatePaymentItemList - CurrentSubscription is null for CompanyCode: {CompanyCode}", companyCode);
                    return null;
                }
                _subscriptionDto = sub;
            }

            var paymentItems = new List<CoinPaymentClientPortalItem>();
            foreach (var item in payRequest.ItemCodes)
            {
                // Code 1 is already in coins; code 2 is multiplied by `SmsCoin` (for example, 5
                // SMS × 2 = 10 coins); any other code gets 0 and is rejected below.
                decimal amount = item.ItemCode switch
                {
                    1 => item.Amount,
                    2 => item.Amount * (_subscriptionDto?.SubscriptionDetails?.SmsCoin ?? 0m),
                    _ => 0
                };

                // Asks the subscription service for the portal item code that matches this plan
                // and the numeric item code.
                var itemCode = await subscriptionService.GetItemCodeByPlanCode(_subscriptionDto.PlanCode, item.ItemCode);
                // An unmapped code or a non-positive amount makes the whole list null instead of a
                // partial one.
                if (string.IsNullOrWhiteSpace(itemCode) || amount <= 0)
                {
                    _logger.LogError("CreatePaymentItemList - Returning null - ItemCode: {ItemCode}, Amount: {Amount}, PlanCode: {PlanCode}, SmsCoin: {SmsCoin}",
                        item.ItemCode, amount, _subscriptionDto?.PlanCode, _subscriptionDto?.SubscriptionDetails?.SmsCoin);
                    return null;
                }

                paymentItems.Add(new CoinPaymentClientPortalItem
                {
                    ItemCode = itemCode,
                    Amount = amount
                });
            }

            // An empty `ItemCodes` input produces an empty list, not null.
            return paymentItems;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless().AddTags("Client Portal Coin").Submit();
            return null;
        }
    }

    /// <summary>
    /// Returns the coin balance wrapped in `ResponseMessage`, or NotFound when the company or its
    /// client id is missing. Exceptions from the balance call are not caught here.
    /// </summary>
    public async Task<ResponseMessage> GetBalance(string companyCode, CancellationToken cancellationToken)
    {
        var company = await _companyRepository.GetByCompanyCode(companyCode);
        var refClientId = company?.RefClientId;
        if (refClientId is null)
        {
            _logger.LogError("GetBalance - RefClientId not found for CompanyCode: {CompanyCode}", companyCode);
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.NotFound, ""));
        }
        // A lookup that fails quietly inside `FetchCoinBalanceByRefClientIdAsync` shows up here as
        // an amount of 0, not as an error.
        var amount = await FetchCoinBalanceByRefClientIdAsync(refClientId.Value, cancellationToken);
        return new ResponseMessage(new CoinBalanceModel
        {
            Amount = amount
        });
    }

    /// <summary>
    /// Calls easy-credit internal endpoint by refClientId and returns the coin amount, or zero if unavailable.
    /// </summary>
    private async Task<decimal> FetchCoinBalanceByRefClientIdAsync(int refClientId, CancellationToken cancellationToken)
    {
        // Only works inside a request that carries a bearer token; there is no API-key fallback
        // here.
        var httpClient = _httpClientFactory.CreateClient("ClientPortalClient");
        var httpContext = _httpContextAccessor.HttpContext;
        var accessToken = httpContext?.Request.Headers["Authorization"].FirstOrDefault(h => h.StartsWith("bearer ", StringComparison.InvariantCultureIgnoreCase));

        // Without a token it returns 0 without making a call, so 0 can mean "unknown" as well as
        // "empty".
        if (string.IsNullOrEmpty(accessToken))
            return 0;

        // Strips the "Bearer " prefix before re-adding it through `AuthenticationHeaderValue`, so
        // the header is not doubled.
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Replace("Bearer ", ""));
        httpClient.DefaultRequestHeaders.Add("x-appname", "valdaria");

        var productId = 104;
        var response = await httpClient.GetAsync($"v2/gofivecredit/{refClientId}/balance?productId={productId}", cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        // A failed status or an empty body gives 0. A body that is not JSON makes `JObject.Parse`
        // throw, and the preview methods catch that.
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(responseContent))
            return 0;

        var parsed = JObject.Parse(responseContent);
        var serviceResponse = parsed.ToObject<ServiceResponseViewModel<CoinBalanceModel>>();

        const string Success = "1000";
        // The envelope's status code, not the HTTP status, decides success; anything other than
        // "1000" gives 0.
        if (serviceResponse?.Status?.Code != Success)
            return 0;

        return serviceResponse.Data?.Amount ?? 0;
    }

    /// <summary>
    /// Payment entry point for a prepared request. It converts item codes to portal lines first,
    /// and reports NotFound when that conversion yields null.
    /// </summary>
    public async Task<ResponseMessage> SendItemsToPay(string companyCode, CoinPaymentRequestModel payRequest, string module, CancellationToken cancellationToken)
    {
        var paymentItems = await CreatePaymentItemList(companyCode, payRequest, module, cancellationToken);

        if (paymentItems == null)
        {
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.NotFound, ""));
        }

        // Passes the request's remark through unchanged to the portal payload.
        return await SendItemsToPay(companyCode, paymentItems, payRequest.Remark, module, cancellationToken);
    }

    /// <summary>
    /// Posts the payment and turns the portal reply into a `ResponseMessage`. Success carries the
    /// returned `CoinBalanceModel`; every failure becomes an InternalServerError message holding
    /// the HTTP status or the portal's status code.
    /// </summary>
    private async Task<ResponseMessage> SendItemsToPay(string companyCode, List<CoinPaymentClientPortalItem> paymentItems, string remark, string module, CancellationToken cancellationToken)
    {
        // Builds the payload before the company lookup, and does not use it if the company is not
        // found.
        CoinPaymentClientPortalRequestModel payload = new()
        {
            FromProduct = 104,
            PaymentItems = paymentItems,
            Remark = remark
        };

        var company = await _companyRepository.GetByCompanyCode(companyCode);
        if (company is null)
        {
            _logger.LogError("SendItemsToPay - Company not found for CompanyCode: {CompanyCode}", companyCode);
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.NotFound, ""));
        }

        var jsonContent = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
        var httpClient = _httpClientFactory.CreateClient("ClientPortalClient");
        httpClient.DefaultRequestHeaders.Add("x-appname", "valdaria");

        // Unlike the balance call, this checks the prefix with `OrdinalIgnoreCase` and trims what
        // follows it.
        var authHeader = _httpContextAccessor.HttpContext?.Request?.Headers["Authorization"].ToString();
        string? jwtToken = null;
        if (!string.IsNullOrWhiteSpace(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            jwtToken = authHeader["Bearer ".Length..].Trim();
        }

        // Background callers and non-web modules authenticate with the configured API key; only
        // web modules with a user token forward that token.
        if (string.IsNullOrEmpty(jwtToken) || !ModuleConstants.ModulesFromWeb.Contains(module))
        {
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-API-KEY", _appSettings.ClientPortalApiKey);
        }
        else
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwtToken);
        }

        // The client id is put into the URL as is.
        var response = await httpClient.PostAsync($"v2/gofivecredit/{company.RefClientId}/pay", jsonContent, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        _logger.LogInformation("SendItemsToPay - Payment request sent - CompanyCode: {CompanyCode}, HttpStatus: {HttpStatus}, Module: {Module}",
            companyCode, (int)response.StatusCode, module);
        // An empty body counts as a failure whatever the HTTP status was.
        if (string.IsNullOrWhiteSpace(responseContent))
        {
            _logger.LogError("SendItemsToPay - Empty response from CPT - CompanyCode: {CompanyCode}, HttpStatus: {HttpStatus}", companyCode, (int)response.StatusCode);
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.InternalServerError, $"Payment Failed: No response from payment service (HTTP {(int)response.StatusCode})"));
        }

        ServiceResponseViewModel<CoinBalanceModel> serviceResponse;

        // Parse errors are logged, reported and turned into a failure message instead of being
        // thrown.
        try
        {
            var parsedResponse = JObject.Parse(responseContent);
            serviceResponse = parsedResponse.ToObject<ServiceResponseViewModel<CoinBalanceModel>>();
        }
        catch (Exception ex)
        {
            _logger.LogError("SendItemsToPay - Failed to parse CPT response - CompanyCode: {CompanyCode}, HttpStatus: {HttpStatus}", companyCode, (int)response.StatusCode);
            ex.ToExceptionless().AddTags("Client Portal Coin").Submit();
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.InternalServerError, $"Payment Failed: Invalid response format (HTTP {(int)response.StatusCode})"));
        }

        const string Success = "1000";

        // As in the balance call, success means the envelope code "1000"; a successful HTTP status
        // with another code is still a failed payment.
        if (serviceResponse!.Status.Code != Success)
        {
            var errorMessage = serviceResponse!.Status?.Description ?? "No error message provided";
            _logger.LogError("SendItemsToPay - Payment failed - CompanyCode: {CompanyCode}, CPT StatusCode: {StatusCode}, CPT Message: {ErrorMessage}",
                companyCode, serviceResponse!.Status.Code, errorMessage);
            return new ResponseMessage(new ResponseMessage.ResponseErrorMessage(HttpStatusCode.InternalServerError, $"Payment Failed: {errorMessage} (code: {serviceResponse!.Status.Code})"));
        }

        _logger.LogInformation("SendItemsToPay - Payment successful - CompanyCode: {CompanyCode}", companyCode);
        // Returns the portal's data as is; callers check only whether it is an error message.
        return new ResponseMessage(serviceResponse.Data);
    }

    /// <summary>
    /// Returns the coins spent. It returns -1 for any failure, and 0 when nothing is over the limit
    /// and no SMS applies, in which case no payment call is made.
    /// </summary>
    public async Task<decimal> CalculateAndPay(string companyCode, DataImportModel model, string module,
        CancellationToken cancellationToken)
    {
        try
        {
            decimal coinUsed = 0;
            var txCalculate = await TransactionCalculate(companyCode, model, module, cancellationToken);
            _logger.LogInformation("CalculateAndPay - txCalculate result - CompanyCode: {CompanyCode}, IsSuccess: {IsSuccess}", companyCode, txCalculate.IsSuccess);
            if (!txCalculate.IsSuccess)
            {
                _logger.LogError("CalculateAndPay - Failed to calculate transaction - CompanyCode: {CompanyCode}", companyCode);
                return -1; // No case to send zero to pay, it should always up than zero.
            }

            // Payment is only attempted when `TransactionCalculate` produced at least one item.
            if (txCalculate.RequestModel.ItemCodes.Count > 0)
            {
                _logger.LogInformation("CalculateAndPay - About to CreatePaymentItemList - CompanyCode: {CompanyCode}", companyCode);
                var itemList = await CreatePaymentItemList(companyCode, txCalculate.RequestModel, module, cancellationToken);
                if (itemList == null)
                {
                    _logger.LogError("CalculateAndPay - CreatePaymentItemList returned null - CompanyCode: {CompanyCode}", companyCode);
                    return -1;
                }

                var payment = await SendItemsToPay(companyCode, itemList, txCalculate.RequestModel.Remark, module, cancellationToken);
                if (payment.Data is ResponseMessage.ResponseErrorMessage _)
                {
                    _logger.LogError("CalculateAndPay - Failed to pay with coin - CompanyCode: {CompanyCode}", companyCode);
                    return -1;
                }

                // Sums the converted coin amounts, so the SMS lines are counted in coins, not
                // messages.
                coinUsed = itemList.Sum(it => it.Amount);
                _logger.LogInformation("CalculateAndPay - Deduct coin - CompanyCode: {CompanyCode}, CoinUsed: {CoinUsed}", companyCode, coinUsed);
            }

            // The -1 sentinel lets callers tell a failure apart from a genuine zero charge.
            return coinUsed;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless().AddObject(model).AddTags(LogTagGroup.CptCoinPayment).Submit();
            // Attaches the import model to the report before returning the failure sentinel.
            return -1;
        }
    }

    /// <summary>
    /// Appends "0001" to codes that are only letters followed by exactly five digits. For example,
    /// "AB12345" becomes "AB123450001", while "AB123450001" and "AB1234" are returned unchanged.
    /// Null and blank values are returned unchanged.
    /// </summary>
    private static string NormalizeBranchCompanyCode(string companyCode)
    {
        if (string.IsNullOrWhiteSpace(companyCode))
            return companyCode;

        // The anchored pattern requires at least one letter and exactly five trailing digits, and
        // nothing else.
        if (!Regex.IsMatch(companyCode, @"^[A-Za-z]+\d{5}$"))
            return companyCode;

        return companyCode + "0001";
    }


    /// <summary>
    /// Calculates coin cost using tiered pricing. Each position is charged at the rate of the CoinVolume tier it falls in.
    /// <para>Example — limit=100 monthly, plan tiers: Tier1(1–50 @1.25), Tier2(51–100 @1.23), Tier3(101–500 @1.21)</para>
    /// <para>Creating 30 docs when already at 90 → positions 91–120 → 10@1.23 + 20@1.21 = 36.50 coins</para>
    /// </summary>
    private static decimal CalculateTieredCoins(
        int startPos,
        int endPos,
        List<SubscriptionCoinVolumeDto> tiers)
    {
        // Returns 0 for a missing tier list, even though the caller already checks for it.
        if (tiers == null || tiers.Count == 0) return 0;

        decimal total = 0;
        // Sorting does not change the sum; each tier adds the inclusive overlap between its range
        // and [`startPos`, `endPos`].
        foreach (var tier in tiers.OrderBy(t => t.StartQty))
        {
            // For positions 101–120 and a tier of 101–500, the overlap is 101..120, which is 20
            // positions at that tier's rate.
            var overlapStart = Math.Max(startPos, tier.StartQty);
            var overlapEnd = Math.Min(endPos, tier.EndQty);
            // A tier outside the range has `overlapStart > overlapEnd` and adds nothing. Positions
            // that no tier covers, such as gaps or ranges past the last tier, cost 0.
            if (overlapStart <= overlapEnd)
                total += (overlapEnd - overlapStart + 1) * tier.Coin;
        }
        return total;
    }

    /// <summary>
    /// Returns the master types for the coin service cost categories, wrapped in `ResponseMessage`,
    /// with no filtering or pricing applied.
    /// </summary>
    public async Task<ResponseMessage> GetAllServiceCost(CancellationToken cancellationToken)
    {
        var categories = await _masterTypeRepository.GetMasterTypesV2(Constants.CoinServiceCostCategories, cancellationToken);

        return new ResponseMessage(categories);
    }
}
