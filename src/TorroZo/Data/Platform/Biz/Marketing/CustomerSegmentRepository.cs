/*
 * Keeps merchants' customer segments: a paged search, lookups by id or name, writes that stamp the
 * acting user, deletes, and refresh bookkeeping. Every read and delete filters on the owning
 * merchant. GetDynamicSegmentsNeedingRefreshAsync picks due segments by LastRefreshedOnUtc, which
 * is the field UpdateCustomerCountAsync sets to now when it stores a new count.
 */
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>Customer segments, always within their merchant.</summary>
public class CustomerSegmentRepository(PlatformDb db) : PlatformRepository<CustomerSegment>(db)
{
    /// <summary>One page (from 1) of the merchant's segments with any of the tags, newest first, and how many match in all.</summary>
    public async Task<BaseEntityCollection<CustomerSegment>> SearchAsync(DbObjectId merchantId, bool? isActive, bool? isDynamic,
        List<string>? tags, int page, int pageSize)
    {
        // A null or empty tag list skips the tag filter. Otherwise a segment needs a non-null Tags
        // list that shares at least one of the given tags.
        var query = Db.GetQuery<CustomerSegment>()
            .Where(s => s.OwnerMerchantId == merchantId && (isActive == null || s.IsActive == isActive)
                        && (isDynamic == null || s.IsDynamic == isDynamic)
                        && (tags == null || tags.Count == 0 || (s.Tags != null && tags.Any(s.Tags.Contains))));
        // The total is counted before paging, so it reflects every match.
        var total = (int)await query.CountAsync();
        // Pages start at 1. For example, page 2 with pageSize 10 skips 10 and returns the 11th to
        // 20th newest segments.
        var items = await query.OrderByDescending(s => s.CreatedOnUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
        // The full match count travels with the collection, so callers get one page together with
        // the overall total.
        return items.ToBaseEntityCollection<CustomerSegment, BaseEntityCollection<CustomerSegment>>(total)!;
    }

    public Task<CustomerSegment?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<CustomerSegment>().Where(s => s.Id == id && s.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>
    /// The name must match exactly, including case.
    /// </summary>
    public Task<CustomerSegment?> GetByNameAsync(string name, DbObjectId merchantId)
        => Db.GetQuery<CustomerSegment>().Where(s => s.Name == name && s.OwnerMerchantId == merchantId).FetchAsync();

    public Task<CustomerSegment> CreateAsync(CustomerSegment segment, DbObjectId userId)
    {
        // A new segment records the same user as both creator and last updater.
        segment.CreatedBy = segment.UpdatedBy = userId;
        return CreateAsync(segment);
    }

    public async Task<CustomerSegment> UpdateAsync(CustomerSegment segment, DbObjectId userId)
    {
        segment.UpdatedBy = userId;
        segment.UpdatedOnUtc = DateTime.UtcNow;
        await UpdateAsync(segment);
        return segment;
    }

    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
        => (await Db.GetQuery<CustomerSegment>().Where(s => s.Id == id && s.OwnerMerchantId == merchantId).DeleteAsync())
            .DeletedCount > 0;

    /// <summary>Stores the segment's count and stamps it as refreshed now.</summary>
    public async Task<CustomerSegment> UpdateCustomerCountAsync(DbObjectId id, DbObjectId merchantId, int customerCount)
    {
        // The segment must exist for this merchant, because the lookup result is used without a
        // null check.
        var segment = (await GetByIdAsync(id, merchantId))!;
        segment.CustomerCount = customerCount;
        segment.LastRefreshedOnUtc = DateTime.UtcNow;
        await UpdateAsync(segment);
        return segment;
    }

    /// <summary>
    /// The merchant's active dynamic segments of the frequency that were never refreshed, or not
    /// within the last hour, day, week or month that the frequency names.
    /// </summary>
    public Task<List<CustomerSegment>> GetDynamicSegmentsNeedingRefreshAsync(DbObjectId merchantId, SegmentRefreshFrequency frequency)
    {
        var now = DateTime.UtcNow;
        // Any frequency other than Hourly, Daily or Weekly falls back to one month. For example,
        // Daily at 10:00 gives a cutoff of 10:00 the day before.
        var due = frequency switch
        {
            SegmentRefreshFrequency.Hourly => now.AddHours(-1),
            SegmentRefreshFrequency.Daily => now.AddDays(-1),
            SegmentRefreshFrequency.Weekly => now.AddDays(-7),
            _ => now.AddMonths(-1)
        };
        // A segment last refreshed exactly at the cutoff is due as well, since the test is <=. A
        // segment that was never refreshed is always due.
        return Db.GetQuery<CustomerSegment>()
            .Where(s => s.OwnerMerchantId == merchantId && s.IsActive && s.IsDynamic && s.RefreshFrequency == frequency
                        && (s.LastRefreshedOnUtc == null || s.LastRefreshedOnUtc <= due))
            .ToListAsync();
    }
}
