/*
 * Fetches one website theme by matching only its id, using the query builder of the platform
 * database that the base repository holds.
 */
using TorroZo.Common.Platform.Websites;

namespace TorroZo.Data.Platform.Websites;

/// <summary>Site themes, by id.</summary>
public class WebsiteThemeRepository(PlatformDb db) : PlatformRepository<WebsiteTheme>(db)
{
    public Task<WebsiteTheme?> GetThemeAsync(DbObjectId themeId)
        => Db.GetQuery<WebsiteTheme>().Where(t => t.Id == themeId).FetchAsync();
}
