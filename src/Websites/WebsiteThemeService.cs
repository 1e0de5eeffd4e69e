using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform.Websites;

namespace TorroZo.Services.Platform.Websites;

/// <summary>
/// Thin wrapper over the theme repository; the only rule it adds is validating the theme id before
/// the lookup.
/// </summary>
public class WebsiteThemeService : IOEliteService
{
    private readonly WebsiteThemeRepository _websiteThemeRepository;

    public WebsiteThemeService(WebsiteThemeRepository websiteThemeRepository)
    {
        _websiteThemeRepository = websiteThemeRepository;
    }

    /// <summary>
    /// Gets the site theme configuration by their unique theme ID
    /// </summary>
    /// <param name="themeId">The unique identifier of the site theme</param>
    /// <returns>The site theme configuration if found; otherwise, null</returns>
    public Task<WebsiteTheme?> GetSiteThemeAsync(DbObjectId themeId)
    {
        if (themeId.IsNotNullOrEmpty())
        {
            // Retrieve the theme using the repository by ID
            return _websiteThemeRepository.GetThemeAsync(themeId);
        }

        // Unlike the file service, which returns null for an empty id, an empty theme id throws.
        throw new ArgumentException("invalid theme id", nameof(themeId));
    }
}
