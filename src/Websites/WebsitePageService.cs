/*
 * Stores and changes website pages in the platform database, where each stored document is one
 * version of a page and versions share a site and slug with rising version numbers. Every read
 * keeps only documents whose Status is Active, so soft-deleted versions act as if absent.
 * CreatePageAsync inserts version 1 after a slug clash check, and CreatePageVersionAsync copies an
 * existing document into a new Draft with the next number. Publish, unpublish, archive and delete
 * first load the page through GetPageByIdAsync, then update a few fields by Id.
 */
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Platform.Websites;

/// <summary>
/// Service for managing website pages and their versions.
/// Handles page lifecycle, versioning, and publishing.
/// </summary>
public class WebsitePageService : IOEliteService
{
    #region Constructor & Dependencies

    /// <summary>
    /// Every query and insert in this service goes through this object, via GetQuery for filtered
    /// reads and updates and GetCollection for inserts.
    /// </summary>
    private readonly PlatformDb _dbCentre;
    private readonly IAppConfig _appConfig;

    public WebsitePageService(PlatformDb dbCentre, IAppConfig appConfig)
    {
        _dbCentre = dbCentre;
        _appConfig = appConfig;
    }

    #endregion

    #region Page Retrieval

    /// <summary>
    /// Get a specific page by ID
    /// </summary>
    public async Task<WebsitePage?> GetPageByIdAsync(DbObjectId pageId)
    {
        // Because of the Active filter, a soft-deleted page gives null here, so the mutating
        // methods treat deleted pages as not found.
        return await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.Id == pageId && p.Status == EntityStatus.Active)
            .FetchAsync();
    }

    /// <summary>
    /// Get published page by slug (latest version)
    /// </summary>
    public async Task<WebsitePage?> GetPageBySlugAsync(DbObjectId siteId, string slug)
    {
        if (slug.IsNullOrEmpty()) throw new ArgumentNullException(nameof(slug));
        // Stored slugs are lower-cased and trimmed on creation, so " About " here matches a stored
        // "about".
        slug = slug.ToLower().Trim();

        // Several versions can share a slug and more than one can be Live. Ordering by Version
        // descending puts the highest-numbered Live version first; with Live versions 2 and 4,
        // version 4 comes first.
        return await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.SiteId == siteId 
                        && p.Slug == slug
                        && p.PageStatus == PageStatus.Live
                        && p.Status == EntityStatus.Active)
            .OrderByDescending(p => p.Version)
            .FetchAsync();
    }

    /// <summary>
    /// Get all pages for a website
    /// </summary>
    public async Task<WebsitePageCollection> GetPagesBySiteIdAsync(DbObjectId siteId, int skip = 0, int limit = 50)
    {
        var query = _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.SiteId == siteId && p.Status == EntityStatus.Active)
            .OrderByDescending(p => p.UpdatedOnUtc);

        // The count runs on the filtered query before Skip and Take, so it is the total of active
        // pages. With 120 pages, skip 100 and limit 50, this gives 20 items and a total of 120.
        var totalCount = await query.CountAsync();
        var items = await query.Skip(skip).Take(limit).ToListAsync();
        
        // The fallback keeps callers from receiving null when the conversion yields nothing.
        return items.ToBaseEntityCollection<WebsitePage, WebsitePageCollection>((int)totalCount) ?? new();
    }

    /// <summary>
    /// Get page versions history
    /// </summary>
    public async Task<WebsitePageCollection> GetPageVersionsAsync(DbObjectId siteId, string slug, int limit = 20)
    {
        if (slug.IsNullOrEmpty()) throw new ArgumentNullException(nameof(slug));
        slug = slug.ToLower().Trim();

        var query = _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.SiteId == siteId
                        && p.Slug == slug
                        && p.Status == EntityStatus.Active)
            .OrderByDescending(p => p.Version);

        var totalCount = await query.CountAsync();
        // There is no skip parameter, so only the newest limit versions come back, while the total
        // still counts every active version.
        var items = await query.Take(limit).ToListAsync();
        
        return items.ToBaseEntityCollection<WebsitePage, WebsitePageCollection>((int)totalCount) ?? new();
    }

    #endregion

    #region Page Creation & Versioning

    /// <summary>
    /// Create a new page
    /// </summary>
    public async Task<WebsitePage> CreatePageAsync(WebsitePage page)
    {
        // Validate unique slug per site
        page.Slug = page.Slug.ToLower().Trim();
        // page.Slug must be non-null before the ToLower call above. Any active document with this
        // site and slug blocks creation, whatever its version or PageStatus, while soft-deleted
        // documents do not.
        var existing = await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.SiteId == page.SiteId 
                        && p.Slug == page.Slug
                        && p.Status == EntityStatus.Active)
            .FetchAsync();

        if (existing is not null)
            throw new InvalidOperationException($"A page with slug '{page.Slug}' already exists for this website.");

        // These values always overwrite whatever the caller supplied, so a new page always starts
        // as version 1 with a fresh Id.
        page.Id = DbObjectId.NewId();
        page.CreatedOnUtc = DateTime.UtcNow;
        page.UpdatedOnUtc = DateTime.UtcNow;
        page.Status = EntityStatus.Active;
        page.Version = 1;

        await _dbCentre.GetCollection<WebsitePage>().InsertOneAsync(page);
        return page;
    }

    /// <summary>
    /// Create a new version of an existing page (draft)
    /// </summary>
    public async Task<WebsitePage> CreatePageVersionAsync(DbObjectId pageId)
    {
        // The source may be any active version, not only the newest one.
        var originalPage = await GetPageByIdAsync(pageId);
        if (originalPage is null)
            throw new InvalidOperationException($"Page with ID '{pageId}' not found.");

        // Get latest version
        var latestVersion = await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.SiteId == originalPage.SiteId
                        && p.Slug == originalPage.Slug
                        && p.Status == EntityStatus.Active)
            .OrderByDescending(p => p.Version)
            .FetchAsync();

        // The number comes from the highest active version for the site and slug, not from the
        // source. Copying version 2 while version 5 exists gives version 6, and ParentVersionId
        // records which document was copied.
        var newVersion = new WebsitePage
        {
            Id = DbObjectId.NewId(),
            Title = originalPage.Title,
            Slug = originalPage.Slug,
            SiteId = originalPage.SiteId,
            ContentJson = originalPage.ContentJson,
            SeoMeta = originalPage.SeoMeta,
            OpenGraphMeta = originalPage.OpenGraphMeta,
            TwitterCardMeta = originalPage.TwitterCardMeta,
            JsonLdData = originalPage.JsonLdData,
            CustomProperties = originalPage.CustomProperties,
            RequiresAuthentication = originalPage.RequiresAuthentication,
            AllowedRoles = originalPage.AllowedRoles,
            PageStatus = PageStatus.Draft,
            Version = (latestVersion?.Version ?? 0) + 1,
            ParentVersionId = originalPage.Id,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow,
            CreatedBy = originalPage.CreatedBy,
            UpdatedBy = originalPage.UpdatedBy,
            Status = EntityStatus.Active
        };

        await _dbCentre.GetCollection<WebsitePage>().InsertOneAsync(newVersion);
        return newVersion;
    }

    #endregion

    #region Page Updates

    /// <summary>
    /// Update page metadata and content
    /// </summary>
    public async Task<WebsitePage> UpdatePageAsync(WebsitePage page)
    {
        // Only an active page can be updated; its stored copy supplies the creation audit data
        // below.
        var existingPage = await GetPageByIdAsync(page.Id);
        if (existingPage is null)
            throw new InvalidOperationException($"Page with ID '{page.Id}' not found.");

        // Preserve creation audit data
        page.UpdatedOnUtc = DateTime.UtcNow;
        page.CreatedOnUtc = existingPage.CreatedOnUtc;
        page.CreatedBy = existingPage.CreatedBy;

        // Only the fields listed are written, so Slug, SiteId, Version, PageStatus and Status
        // can't change through this method.
        await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.Id == page.Id)
            .UpdateAsync(u => u
                .Set(p => p.Title, page.Title)
                .Set(p => p.ContentJson, page.ContentJson)
                .Set(p => p.SeoMeta, page.SeoMeta)
                .Set(p => p.OpenGraphMeta, page.OpenGraphMeta)
                .Set(p => p.TwitterCardMeta, page.TwitterCardMeta)
                .Set(p => p.JsonLdData, page.JsonLdData)
                .Set(p => p.CustomProperties, (Dictionary<string, object>?)page.CustomProperties)
                .Set(p => p.RequiresAuthentication, page.RequiresAuthentication)
                .Set(p => p.AllowedRoles, page.AllowedRoles)
                .Set(p => p.UpdatedOnUtc, page.UpdatedOnUtc)
                .Set(p => p.UpdatedBy, page.UpdatedBy));

        // The caller's object is returned with its audit fields adjusted; it is not read back from
        // the database.
        return page;
    }

    /// <summary>
    /// Publish a page (make it live)
    /// </summary>
    public async Task<WebsitePage> PublishPageAsync(DbObjectId pageId)
    {
        var page = await GetPageByIdAsync(pageId);
        if (page is null)
            throw new InvalidOperationException($"Page with ID '{pageId}' not found.");

        // Other versions with the same slug keep their PageStatus, so publishing this one can
        // leave several Live versions.
        await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.Id == pageId)
            .UpdateAsync(u => u
                .Set(p => p.PageStatus, PageStatus.Live)
                .Set(p => p.PublishedOnUtc, (DateTime?)DateTime.UtcNow)
                .Set(p => p.UpdatedOnUtc, DateTime.UtcNow));

        // DateTime.UtcNow is read again here, so the returned timestamps can differ slightly from
        // the stored ones.
        page.PageStatus = PageStatus.Live;
        page.PublishedOnUtc = DateTime.UtcNow;
        page.UpdatedOnUtc = DateTime.UtcNow;

        return page;
    }

    /// <summary>
    /// Unpublish a page (make it draft)
    /// </summary>
    public async Task<WebsitePage> UnpublishPageAsync(DbObjectId pageId)
    {
        var page = await GetPageByIdAsync(pageId);
        if (page is null)
            throw new InvalidOperationException($"Page with ID '{pageId}' not found.");

        // PublishedOnUtc is left as it was, so an unpublished draft still carries its last publish
        // time in storage.
        await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.Id == pageId)
            .UpdateAsync(u => u
                .Set(p => p.PageStatus, PageStatus.Draft)
                .Set(p => p.UpdatedOnUtc, DateTime.UtcNow));

        page.PageStatus = PageStatus.Draft;
        page.UpdatedOnUtc = DateTime.UtcNow;

        return page;
    }

    #endregion

    #region Page Deletion

    /// <summary>
    /// Delete a page
    /// </summary>
    public async Task<bool> DeletePageAsync(DbObjectId pageId)
    {
        // A missing or already deleted page returns false instead of throwing, so repeated deletes
        // are harmless.
        var page = await GetPageByIdAsync(pageId);
        if (page is null)
            return false;

        // This is a soft delete: once Status is Deleted, every read skips the document. The slug
        // becomes free for CreatePageAsync when no other active version uses it.
        await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.Id == pageId)
            .UpdateAsync(u => u
                .Set(p => p.Status, EntityStatus.Deleted)
                .Set(p => p.UpdatedOnUtc, DateTime.UtcNow));

        return true;
    }

    /// <summary>
    /// Archive a page
    /// </summary>
    public async Task<WebsitePage> ArchivePageAsync(DbObjectId pageId)
    {
        var page = await GetPageByIdAsync(pageId);
        if (page is null)
            throw new InvalidOperationException($"Page with ID '{pageId}' not found.");

        // Status stays Active, so an archived page still shows up by Id, in site listings and in
        // version history, but the slug lookup skips it because that lookup needs Live.
        await _dbCentre.GetQuery<WebsitePage>()
            .Where(p => p.Id == pageId)
            .UpdateAsync(u => u
                .Set(p => p.PageStatus, PageStatus.Archived)
                .Set(p => p.UpdatedOnUtc, DateTime.UtcNow));

        page.PageStatus = PageStatus.Archived;
        page.UpdatedOnUtc = DateTime.UtcNow;

        return page;
    }

    #endregion
}
