/*
 * Reads campaigns for the campaign repository interface. It fetches one campaign by id within its
 * owning merchant, or one page of campaigns filtered by search text, type and status.
 */
using TorroZo.Biz.Campaigns;

namespace TorroZo.Data.Platform.Biz.Campaigns;

/// <summary>Campaigns, by id alone or within their merchant.</summary>
public class CampaignRepository(PlatformDb db) : PlatformRepository<Campaign>(db), ICampaignRepository
{
    /// <summary>
    /// Both the id and the owner must match, so a campaign of another merchant comes back as null.
    /// </summary>
    public Task<Campaign?> GetByIdAsync(DbObjectId campaignId, DbObjectId merchantId)
        => Db.GetQuery<Campaign>().Where(c => c.Id == campaignId && c.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>
    /// A null type or status skips that filter. Both compare ignoring case, and the status is
    /// compared by its enum member's name.
    /// </summary>
    public Task<List<Campaign>> ListAsync(int page, int pageSize, string? search, string? type, string? status)
        => PageAsync(page, pageSize, c => Matches(search, c.Name, c.Description)
                                          && (type == null || string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase))
                                          && (status == null || string.Equals(c.Status.ToString(), status, StringComparison.OrdinalIgnoreCase)));
}
