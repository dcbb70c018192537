/*
 * Reads and writes client subscriptions keyed by RefClientId, along with their tier details and
 * the item codes of a plan. UpdateSubscription inserts a subscription or updates the client's
 * newest one, then saves at once. The two getters read without tracking, so their results are
 * detached snapshots. When several rows share a RefClientId, UpdateSubscription and
 * GetSubscription both pick the one with the highest SubscriptionId.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class SubscriptionV2Repository : Repository<Subscription>, ISubscriptionV2Repository
{
    public SubscriptionV2Repository(ValdaRiaDbContext context) : base(context)
    {
    }

    // Stores the client's subscription: the row with the same RefClientId is updated (its
    // CreditBalance kept), otherwise a new row is added. The first detail (tiers and flat price)
    // replaces the stored one.
    public async Task<bool> UpdateSubscription(Subscription subscription)
    {
        // A missing subscription or client id returns false without touching the database. Callers
        // see the same false as a save that wrote nothing.
        if (subscription == null || string.IsNullOrEmpty(subscription.RefClientId))
        {
            return false;
        }
        var now = ZonedDateTime.ZonedDateTimeHelper.Now;
        var incomingDetail = subscription.SubscriptionDetails?.FirstOrDefault();
        // Loads the newest row with its details tracked, so the edits below are picked up by
        // SaveChangesAsync. Older rows with the same RefClientId are left as they are.
        var existing = await DbSet.Include(s => s.SubscriptionDetails)
            .Where(s => s.RefClientId == subscription.RefClientId)
            .OrderByDescending(s => s.SubscriptionId).FirstOrDefaultAsync();
        // On insert, only the fields listed are copied, including CreditBalance. Any incoming
        // detail after the first is dropped.
        if (existing == null)
        {
            var entity = new Subscription
            {
                CompanyCode = subscription.CompanyCode,
                RefClientId = subscription.RefClientId,
                PlanCode = subscription.PlanCode,
                StatusId = subscription.StatusId,
                LimitTransaction = subscription.LimitTransaction,
                StartDate = subscription.StartDate,
                EndDate = subscription.EndDate,
                SmsCoin = subscription.SmsCoin,
                CreditBalance = subscription.CreditBalance,
                DateCreated = now
            };
            if (incomingDetail != null)
            {
                entity.SubscriptionDetails.Add(new SubscriptionDetail { CoinVolumeJson = incomingDetail.CoinVolumeJson, CoinPerTrans = incomingDetail.CoinPerTrans, DateCreated = now });
            }
            DbSet.Add(entity);
            return await Db.SaveChangesAsync() > 0;
        }

        // An empty CompanyCode keeps the stored one. The fields below are overwritten even when
        // the incoming values are defaults, and CreditBalance is never copied on update.
        if (!string.IsNullOrEmpty(subscription.CompanyCode))
        {
            existing.CompanyCode = subscription.CompanyCode;
        }
        existing.PlanCode = subscription.PlanCode;
        existing.StatusId = subscription.StatusId;
        existing.LimitTransaction = subscription.LimitTransaction;
        existing.StartDate = subscription.StartDate;
        existing.EndDate = subscription.EndDate;
        existing.SmsCoin = subscription.SmsCoin;
        existing.DateModified = now;
        if (incomingDetail != null)
        {
            // Only the lowest-id stored detail is replaced. Any further stored details keep their
            // values.
            var detail = existing.SubscriptionDetails.OrderBy(d => d.SubscriptionDetailId).FirstOrDefault();
            if (detail == null)
            {
                existing.SubscriptionDetails.Add(new SubscriptionDetail { CoinVolumeJson = incomingDetail.CoinVolumeJson, CoinPerTrans = incomingDetail.CoinPerTrans, DateCreated = now });
            }
            else
            {
                detail.CoinVolumeJson = incomingDetail.CoinVolumeJson;
                detail.CoinPerTrans = incomingDetail.CoinPerTrans;
                detail.DateModified = now;
            }
        }
        return await Db.SaveChangesAsync() > 0;
    }

    /// <summary>
    /// Returns null when the client has no subscription.
    /// </summary>
    public async Task<Subscription> GetSubscription(string refClientId)
        => await DbSet.AsNoTracking().Include(s => s.SubscriptionDetails)
            .Where(s => s.RefClientId == refClientId)
            .OrderByDescending(s => s.SubscriptionId).FirstOrDefaultAsync();

    /// <summary>
    /// Returns the item code of the lowest-id item matching both plan and type, or null when none
    /// matches.
    /// </summary>
    public async Task<string> GetItemCodeByPlanCode(string planCode, int type)
        => await Db.SubscriptionDetailItems.AsNoTracking().Where(i => i.PlanCode == planCode && i.Type == type)
            .OrderBy(i => i.SubscriptionDetailItemsId).Select(i => i.ItemCode).FirstOrDefaultAsync();
}
