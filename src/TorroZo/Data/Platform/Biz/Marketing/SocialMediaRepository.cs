/*
 * Keeps merchants' social media posts through the base repository, and their linked accounts
 * through the PlatformDb extensions InsertNewAsync and ReplaceAsync. Post reads, post deletes and
 * account reads all filter on the owning merchant. Disconnecting an account keeps its document but
 * clears the connected flag and the access token.
 */
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>Social media posts and linked accounts, always within their merchant.</summary>
public class SocialMediaRepository(PlatformDb db) : PlatformRepository<SocialMediaPost>(db)
{
    public Task<SocialMediaPost> CreatePostAsync(SocialMediaPost post)
    {
        // A new post starts with its update time set to now.
        post.UpdatedOnUtc = DateTime.UtcNow;
        return CreateAsync(post);
    }

    /// <summary>One page (from 1) of the merchant's posts, newest first, and how many match in all.</summary>
    public async Task<(List<SocialMediaPost>, int)> ListPostsAsync(DbObjectId merchantId, PostStatus? status,
        SocialMediaPlatform? platform, DbObjectId? campaignId, int page, int pageSize)
    {
        // A platform filter matches posts that list that platform among others. Null filters are
        // skipped.
        var query = Db.GetQuery<SocialMediaPost>()
            .Where(p => p.OwnerMerchantId == merchantId && (status == null || p.Status == status)
                        && (platform == null || p.Platforms.Contains(platform.Value))
                        && (campaignId == null || p.CampaignId == campaignId));
        var total = (int)await query.CountAsync();
        // The total is counted before paging. Pages start at 1, so page 2 with pageSize 20 skips
        // 20.
        return (await query.OrderByDescending(p => p.CreatedOnUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(), total);
    }

    public Task<SocialMediaPost?> GetPostByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<SocialMediaPost>().Where(p => p.Id == id && p.OwnerMerchantId == merchantId).FetchAsync();

    public async Task<SocialMediaPost> UpdatePostAsync(SocialMediaPost post)
    {
        post.UpdatedOnUtc = DateTime.UtcNow;
        await UpdateAsync(post);
        return post;
    }

    public async Task<bool> DeletePostAsync(DbObjectId id, DbObjectId merchantId)
        => (await Db.GetQuery<SocialMediaPost>().Where(p => p.Id == id && p.OwnerMerchantId == merchantId).DeleteAsync())
            .DeletedCount > 0;

    /// <summary>
    /// InsertNewAsync gives the account an id and creation time when it has none.
    /// </summary>
    public Task<SocialMediaAccount> CreateAccountAsync(SocialMediaAccount account) => Db.InsertNewAsync(account);

    /// <summary>The merchant's linked accounts, connected or not.</summary>
    public Task<List<SocialMediaAccount>> GetAccountsAsync(DbObjectId merchantId)
        => Db.GetQuery<SocialMediaAccount>().Where(a => a.OwnerMerchantId == merchantId).ToListAsync();

    /// <summary>Marks the account disconnected and forgets its access token; false when there is none.</summary>
    public async Task<bool> DisconnectAccountAsync(DbObjectId id, DbObjectId merchantId)
    {
        // The account is read first so it can be replaced whole with the changed fields.
        var account = await Db.GetQuery<SocialMediaAccount>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId).FetchAsync();
        if (account == null)
            return false;
        account.IsConnected = false;
        // The token is blanked to an empty string, not set to null.
        account.AccessToken = string.Empty;
        // This also returns false if the account disappears between the read and the replace.
        return await Db.ReplaceAsync(account);
    }
}
