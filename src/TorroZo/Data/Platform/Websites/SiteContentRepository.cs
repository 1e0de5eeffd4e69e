/*
 * Fetches one site content record by matching only its id, using the query builder of the platform
 * database that the base repository holds.
 */
using TorroZo.Common.Platform.Websites;

namespace TorroZo.Data.Platform.Websites;

/// <summary>Site content, by id.</summary>
public class SiteContentRepository(PlatformDb db) : PlatformRepository<SiteContent>(db)
{
    public Task<SiteContent?> GetSiteContentByIdAsync(DbObjectId contentId)
        => Db.GetQuery<SiteContent>().Where(c => c.Id == contentId).FetchAsync();
}
