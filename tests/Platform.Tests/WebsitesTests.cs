/*
 * Runs the website services (banners, site content, themes, layouts and pages) each from a fresh
 * test host. The tests check ordering, merchant scoping, validation, version chains and status
 * changes by reading stored objects back after each step.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform.Websites;
using TorroZo.Services.Platform.Websites;

namespace Platform.Tests;

public class WebsitesTests
{
    /// <summary>
    /// Every banner below uses this merchant and this creating user.
    /// </summary>
    private static readonly DbObjectId Merchant = DbObjectId.NewId();
    private static readonly DbObjectId User = DbObjectId.NewId();

    /// <summary>
    /// Builds a valid banner with a URL link; the end date is optional.
    /// </summary>
    private static Banner NewBanner(string placement, int sortOrder, DateTime? end = null) => new()
    {
        OwnerMerchantId = Merchant, Placement = placement, SortOrder = sortOrder, ImageUrl = "/b.png",
        LinkType = BannerLinkType.Url, LinkValue = "/sale", EndDate = end
    };

    [Fact]
    public async Task Banners_are_served_by_placement_managed_and_counted()
    {
        var banners = PlatformTestHost.Start().GetRequiredService<BannerService>();
        // second is created before first, but its SortOrder is higher. The third home banner has
        // already expired, and the last one is in another placement.
        var second = await banners.CreateBannerAsync(NewBanner("home", 2), User);
        var first = await banners.CreateBannerAsync(NewBanner("home", 1), User);
        await banners.CreateBannerAsync(NewBanner("home", 0, end: DateTime.UtcNow.AddDays(-1)), User);
        await banners.CreateBannerAsync(NewBanner("footer", 0), User);

        // Active banners come back in SortOrder; the expired banner and the footer banner are left
        // out.
        Assert.Equal([first.Id, second.Id], (await banners.GetActiveBannersAsync(Merchant)).Select(b => b.Id));
        Assert.True(await banners.ToggleActiveStatusAsync(first.Id, Merchant, false));
        Assert.Equal([second.Id], (await banners.GetActiveBannersAsync(Merchant)).Select(b => b.Id));
        var (page, total) = await banners.GetBannersByMerchantAsync(Merchant, "home", page: 2, limit: 2);
        // The listing counts all three home banners, including the deactivated and expired ones,
        // so page 2 with a limit of 2 holds one.
        Assert.Equal((1, 3), (page.Count, total));

        second.ImageUrl = "/new.png";
        // The update is made by a different user, yet CreatedBy still shows the original creator.
        await banners.UpdateBannerAsync(second, DbObjectId.NewId());
        var read = await banners.GetBannerByIdAsync(second.Id, Merchant);
        Assert.Equal(("/new.png", User), (read.ImageUrl, read.CreatedBy));
        // Another merchant cannot read the banner and gets null.
        Assert.Null(await banners.GetBannerByIdAsync(second.Id, DbObjectId.NewId()));
        // Updating a banner that was never stored throws UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => banners.UpdateBannerAsync(NewBanner("home", 0), User));

        await banners.TrackImpressionAsync(second.Id);
        await banners.TrackImpressionAsync(second.Id);
        await banners.TrackClickAsync(second.Id);
        var analytics = await banners.GetBannerAnalyticsAsync(second.Id, Merchant);
        // The click-through rate is clicks over impressions: 1 / 2 = 0.5.
        Assert.Equal((2L, 1L, 0.5), (analytics.Impressions, analytics.Clicks, analytics.ClickThroughRate));

        Assert.True(await banners.DeleteBannerAsync(second.Id, Merchant));
        Assert.Null(await banners.GetBannerByIdAsync(second.Id, Merchant));
        // Tracking a click on a deleted banner returns false.
        Assert.False(await banners.TrackClickAsync(second.Id));
    }

    [Theory]
    [InlineData(BannerLinkType.Url, "", "/b.png", 0)]
    [InlineData(BannerLinkType.None, "", " ", 0)]
    [InlineData(BannerLinkType.None, null, "/b.png", -1)]
    public async Task A_banner_breaking_a_rule_is_refused(BannerLinkType linkType, string? linkValue, string imageUrl, int endInDays)
    {
        var banners = PlatformTestHost.Start().GetRequiredService<BannerService>();
        var banner = new Banner
        {
            OwnerMerchantId = Merchant, ImageUrl = imageUrl, LinkType = linkType, LinkValue = linkValue,
            StartDate = DateTime.UtcNow, EndDate = DateTime.UtcNow.AddDays(endInDays)
        };

        await Assert.ThrowsAsync<ArgumentException>(() => banners.CreateBannerAsync(banner, User));
    }

    [Fact]
    public async Task Site_content_and_themes_are_read_by_id()
    {
        var services = PlatformTestHost.Start();
        var content = await services.GetRequiredService<SiteContentRepository>().CreateAsync(new SiteContent());
        var theme = await services.GetRequiredService<WebsiteThemeRepository>().CreateAsync(new WebsiteTheme());
        var themes = services.GetRequiredService<WebsiteThemeService>();

        // Site content is read back by its Id.
        Assert.Equal(content.Id, (await services.GetRequiredService<SiteContentService>().GetSiteContentByIdAsync(content.Id)).Id);
        Assert.Equal(theme.Id, (await themes.GetSiteThemeAsync(theme.Id))!.Id);
        Assert.Null(await themes.GetSiteThemeAsync(DbObjectId.NewId()));
        // An empty id is an argument error, while an unknown id returns null.
        await Assert.ThrowsAsync<ArgumentException>(() => themes.GetSiteThemeAsync(DbObjectId.Empty));
    }

    [Fact]
    public async Task Layout_versions_are_saved_updated_backed_up_restored_and_deleted()
    {
        var layouts = PlatformTestHost.Start().GetRequiredService<WebsiteLayoutService>();
        var site = DbObjectId.NewId();
        var v1 = await layouts.SaveLayoutAsync(new WebsiteLayout { SiteId = site, HeaderJson = "h1" });
        var v2 = await layouts.SaveLayoutAsync(new WebsiteLayout { SiteId = site, HeaderJson = "h2" });

        // Each save for a site adds a version that links to the one before it.
        Assert.Equal((2, v1.Id), (v2.Version, v2.ParentVersionId));
        Assert.Equal(v2.Id, (await layouts.GetLayoutAsync(site)).Id);
        // Only the newest saved version is active.
        Assert.False((await layouts.GetLayoutByIdAsync(v1.Id)).IsActive);
        v2.FooterJson = "f2";
        // Updating edits v2 in place rather than adding a version; the count of 3 below is v1, v2
        // and the backup.
        await layouts.UpdateLayoutAsync(v2);
        Assert.Equal(("h2", "f2"), ((await layouts.GetLayoutAsync(site)).HeaderJson, (await layouts.GetLayoutAsync(site)).FooterJson));

        var backup = await layouts.BackupLayoutAsync(site);
        // The backup copies the active layout's content and version number but is stored inactive.
        Assert.Equal(("f2", false, 2), (backup.FooterJson, backup.IsActive, backup.Version));
        Assert.Equal(3, (await layouts.GetLayoutVersionsAsync(site)).TotalCount);

        await layouts.RestoreLayoutVersionAsync(v1.Id);
        Assert.Equal("h1", (await layouts.GetLayoutAsync(site)).HeaderJson);
        // Restoring v1 made it active, and the active layout cannot be deleted; v2 is now inactive
        // and can be.
        await Assert.ThrowsAsync<InvalidOperationException>(() => layouts.DeleteLayoutAsync(v1.Id));
        Assert.True(await layouts.DeleteLayoutAsync(v2.Id));
        Assert.Null(await layouts.GetLayoutByIdAsync(v2.Id));
        // v1 and the backup remain.
        Assert.Equal(2, (await layouts.GetLayoutVersionsAsync(site)).Count);
    }

    [Fact]
    public async Task Pages_go_from_draft_to_live_to_archived_with_versions()
    {
        var pages = PlatformTestHost.Start().GetRequiredService<WebsitePageService>();
        var site = DbObjectId.NewId();
        // The slug is trimmed and lowercased, so " About " is stored as "about", as the read below
        // shows.
        var page = await pages.CreatePageAsync(new WebsitePage { SiteId = site, Slug = " About ", Title = "About" });
        // The same slug is allowed on a different site.
        await pages.CreatePageAsync(new WebsitePage { SiteId = DbObjectId.NewId(), Slug = "about" });

        // Slugs must be unique within a site regardless of case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pages.CreatePageAsync(new WebsitePage { SiteId = site, Slug = "ABOUT" }));
        Assert.Equal(("about", 1), ((await pages.GetPageByIdAsync(page.Id))!.Slug, page.Version));
        // A draft page is not served by slug.
        Assert.Null(await pages.GetPageBySlugAsync(site, "about"));

        await pages.PublishPageAsync(page.Id);
        page.Title = "About us";
        await pages.UpdatePageAsync(page);
        // After publishing, slug lookup finds the live page whatever the case, with the updated
        // title and a publish time.
        var live = await pages.GetPageBySlugAsync(site, "About");
        Assert.Equal(("About us", PageStatus.Live), (live!.Title, live.PageStatus));
        Assert.NotNull(live.PublishedOnUtc);

        var draft = await pages.CreatePageVersionAsync(page.Id);
        // A new version starts as a Draft numbered 2 whose parent is the original page.
        Assert.Equal((2, PageStatus.Draft, page.Id), (draft.Version, draft.PageStatus, draft.ParentVersionId));
        // Versions of one slug are listed newest first.
        Assert.Equal([2, 1], (await pages.GetPageVersionsAsync(site, "about")).Select(p => p.Version));
        // The site's page count includes both versions.
        Assert.Equal(2, (await pages.GetPagesBySiteIdAsync(site)).TotalCount);

        await pages.UnpublishPageAsync(page.Id);
        // An unpublished page is no longer served by slug.
        Assert.Null(await pages.GetPageBySlugAsync(site, "about"));
        Assert.Equal(PageStatus.Archived, (await pages.ArchivePageAsync(page.Id)).PageStatus);
        Assert.Equal(PageStatus.Archived, (await pages.GetPageByIdAsync(page.Id))!.PageStatus);
        // A deleted page can no longer be read.
        Assert.True(await pages.DeletePageAsync(page.Id));
        Assert.Null(await pages.GetPageByIdAsync(page.Id));
    }
}
