/*
 * Looks up site content by id, passing each call straight to the injected repository with no
 * checks or changes of its own.
 */
using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform.Websites;
using TorroZo.Services.Platform.Base;

namespace TorroZo.Services.Platform.Websites;

public class SiteContentService: IOEliteService
{
    private readonly SiteContentRepository _siteContentRepository;

    public SiteContentService(SiteContentRepository siteContentRepository) { _siteContentRepository = siteContentRepository; }

    /// <summary>
    /// The repository's task is returned without awaiting, so an exception thrown synchronously by
    /// that call reaches the caller at once rather than on await.
    /// </summary>
    public Task<SiteContent> GetSiteContentByIdAsync(DbObjectId contentId)
        => _siteContentRepository.GetSiteContentByIdAsync(contentId);
}
