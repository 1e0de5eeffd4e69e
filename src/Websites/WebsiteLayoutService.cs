/*
 * Keeps a version history of each site's layout documents (layout, header, footer, sidebars and
 * custom properties) in the platform database, where an IsActive flag marks the version currently
 * in use. Every read filters on EntityStatus.Active, so soft-deleted versions disappear from
 * lookups, history and restore. Saving deactivates the current active version and inserts a copy
 * as the next version number, while restoring moves the IsActive flag between existing versions.
 * Backups insert an inactive snapshot, and deletion only marks non-active versions as Deleted.
 * Most write paths first resolve the target through GetLayoutAsync or GetLayoutByIdAsync.
 */
using System;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Platform.Websites;

/// <summary>
/// Service implementation for managing website layouts (header, footer, sidebars).
/// </summary>
public class WebsiteLayoutService : IOEliteService
{
    /// <summary>
    /// Supplies both the filtered query builder used for reads and updates, and the raw collection
    /// used for inserts.
    /// </summary>
    private readonly PlatformDb _dbCentre;
    private readonly IAppConfig _appConfig;

    public WebsiteLayoutService(
        PlatformDb dbCentre,
        IAppConfig appConfig)
    {
        _dbCentre = dbCentre;
        _appConfig = appConfig;
    }

    /// <summary>
    /// Gets the active layout for a specific site.
    /// </summary>
    public async Task<WebsiteLayout> GetLayoutAsync(DbObjectId siteId)
    {
        // Nothing here stops several versions from having IsActive set, so sorting by UpdatedOnUtc
        // picks the most recently touched one when that happens.
        return await _dbCentre.GetQuery<WebsiteLayout>()
            .Where(l => l.SiteId == siteId && l.IsActive && l.Status == EntityStatus.Active)
            .OrderByDescending(l => l.UpdatedOnUtc)
            .FetchAsync();
    }

    /// <summary>
    /// Gets a specific layout by its version ID.
    /// </summary>
    public async Task<WebsiteLayout> GetLayoutByIdAsync(DbObjectId layoutId)
    {
        // A version whose Status is Deleted yields null here, which every caller treats the same
        // as a missing ID.
        return await _dbCentre.GetQuery<WebsiteLayout>()
            .Where(l => l.Id == layoutId && l.Status == EntityStatus.Active)
            .FetchAsync();
    }

    /// <summary>
    /// Gets all versions of layouts for a site (history).
    /// </summary>
    public async Task<WebsiteLayoutCollection> GetLayoutVersionsAsync(DbObjectId siteId, int limit = 20)
    {
        var query = _dbCentre.GetQuery<WebsiteLayout>()
            .Where(l => l.SiteId == siteId && l.Status == EntityStatus.Active)
            .OrderByDescending(l => l.Version);
            
        // The count covers every matching version, not just the page. For example, 35 versions
        // with limit 20 return versions 35 down to 16 while reporting a total of 35.
        var totalCount = await query.CountAsync();
        var layouts = await query.Take(limit).ToListAsync();
        return layouts.ToBaseEntityCollection<WebsiteLayout, WebsiteLayoutCollection>((int)totalCount, true)
               ?? new WebsiteLayoutCollection();
    }

    /// <summary>
    /// Saves a new layout version and sets it as active.
    /// </summary>
    public async Task<WebsiteLayout> SaveLayoutAsync(WebsiteLayout layout)
    {
        // The current active version decides both the new version number and the parent link.
        var existingLayout = await GetLayoutAsync(layout.SiteId);
        
        if (existingLayout != null)
        {
            // Deactivation runs before the insert, so the new document ends up as the active
            // version this call leaves behind.
            await _dbCentre.GetQuery<WebsiteLayout>()
                .Where(l => l.Id == existingLayout.Id)
                .UpdateAsync(u => u
                    .Set(l => l.IsActive, false)
                    .Set(l => l.UpdatedOnUtc, DateTime.UtcNow));

            // A fresh ID makes this an insert of a new version, even if the caller passed the ID
            // of an existing document. For example, an existing version 4 produces version 5,
            // whose ParentVersionId points at version 4.
            layout.Id = DbObjectId.NewId();
            layout.Version = existingLayout.Version + 1;
            layout.ParentVersionId = existingLayout.Id;
            layout.CreatedOnUtc = DateTime.UtcNow;
            layout.UpdatedOnUtc = DateTime.UtcNow;
            layout.Status = EntityStatus.Active;
            layout.IsActive = true;
            
            await _dbCentre.GetCollection<WebsiteLayout>().InsertOneAsync(layout);
        }
        else
        {
            // On a site's first save, ParentVersionId is left as the caller supplied it.
            layout.Id = DbObjectId.NewId();
            layout.Version = 1;
            layout.CreatedOnUtc = DateTime.UtcNow;
            layout.UpdatedOnUtc = DateTime.UtcNow;
            layout.Status = EntityStatus.Active;
            layout.IsActive = true;
            
            await _dbCentre.GetCollection<WebsiteLayout>().InsertOneAsync(layout);
        }
        
        return layout;
    }

    /// <summary>
    /// Updates an existing layout version.
    /// </summary>
    public async Task<WebsiteLayout> UpdateLayoutAsync(WebsiteLayout layout)
    {
        var existing = await GetLayoutByIdAsync(layout.Id);
        if (existing == null)
        {
            throw new InvalidOperationException($"Layout with ID '{layout.Id}' not found.");
        }
        
        // Creation fields are copied from the stored document only into the returned object,
        // because the update below writes just the content fields and the update stamps.
        layout.UpdatedOnUtc = DateTime.UtcNow;
        layout.CreatedOnUtc = existing.CreatedOnUtc;
        layout.CreatedBy = existing.CreatedBy;
        
        await _dbCentre.GetQuery<WebsiteLayout>()
            .Where(l => l.Id == layout.Id)
            .UpdateAsync(u => u
                .Set(l => l.LayoutJson, layout.LayoutJson)
                .Set(l => l.HeaderJson, layout.HeaderJson)
                .Set(l => l.FooterJson, layout.FooterJson)
                .Set(l => l.LeftSidebarJson, layout.LeftSidebarJson)
                .Set(l => l.RightSidebarJson, layout.RightSidebarJson)
                .Set(l => l.CustomProperties, layout.CustomProperties)
                .Set(l => l.UpdatedOnUtc, layout.UpdatedOnUtc)
                .Set(l => l.UpdatedBy, layout.UpdatedBy));
        
        return layout;
    }

    /// <summary>
    /// Creates a backup of the current layout state (archives it as an inactive version).
    /// </summary>
    public async Task<WebsiteLayout> BackupLayoutAsync(DbObjectId siteId)
    {
        var layout = await GetLayoutAsync(siteId);
        if (layout == null)
        {
            throw new InvalidOperationException($"No active layout found for site '{siteId}'.");
        }

        // The snapshot keeps the source's Version number instead of taking the next one. For
        // example, backing up active version 3 stores an inactive version 3 whose ParentVersionId
        // is the source ID.
        var backup = new WebsiteLayout
        {
            Id = DbObjectId.NewId(),
            SiteId = layout.SiteId,
            LayoutJson = layout.LayoutJson,
            HeaderJson = layout.HeaderJson,
            FooterJson = layout.FooterJson,
            LeftSidebarJson = layout.LeftSidebarJson,
            RightSidebarJson = layout.RightSidebarJson,
            CustomProperties = layout.CustomProperties,
            IsActive = false,
            Version = layout.Version,
            ParentVersionId = layout.Id,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow,
            CreatedBy = layout.CreatedBy,
            UpdatedBy = layout.UpdatedBy,
            Status = EntityStatus.Active
        };
        
        await _dbCentre.GetCollection<WebsiteLayout>().InsertOneAsync(backup);
        return backup;
    }

    /// <summary>
    /// Restores a specific historical layout version as the active layout.
    /// </summary>
    public async Task<WebsiteLayout> RestoreLayoutVersionAsync(DbObjectId layoutId)
    {
        var layoutToRestore = await GetLayoutByIdAsync(layoutId);
        if (layoutToRestore == null)
        {
            throw new InvalidOperationException($"Layout with ID '{layoutId}' not found.");
        }

        var currentActive = await GetLayoutAsync(layoutToRestore.SiteId);
        // Skipping the case where the target is already active avoids clearing its flag just
        // before setting it again.
        if (currentActive != null && currentActive.Id != layoutId)
        {
            await _dbCentre.GetQuery<WebsiteLayout>()
                .Where(l => l.Id == currentActive.Id)
                .UpdateAsync(u => u
                    .Set(l => l.IsActive, false)
                    .Set(l => l.UpdatedOnUtc, DateTime.UtcNow));
        }

        await _dbCentre.GetQuery<WebsiteLayout>()
            .Where(l => l.Id == layoutId)
            .UpdateAsync(u => u
                .Set(l => l.IsActive, true)
                .Set(l => l.UpdatedOnUtc, DateTime.UtcNow));

        // The returned object mirrors the stored flags, but its timestamp comes from a separate
        // clock read, so it can differ slightly from the stored value.
        layoutToRestore.IsActive = true;
        layoutToRestore.UpdatedOnUtc = DateTime.UtcNow;
        return layoutToRestore;
    }

    /// <summary>
    /// Marks a specific layout version as deleted.
    /// </summary>
    public async Task<bool> DeleteLayoutAsync(DbObjectId layoutId)
    {
        var layout = await GetLayoutByIdAsync(layoutId);
        if (layout == null)
        {
            // This false result covers both an unknown ID and a version that is already deleted.
            return false;
        }
        
        if (layout.IsActive)
        {
            // Refusing here keeps the site from being left without an active layout that
            // GetLayoutAsync can find.
            throw new InvalidOperationException("Cannot delete the active layout. Please activate another layout first.");
        }
        
        await _dbCentre.GetQuery<WebsiteLayout>()
            .Where(l => l.Id == layoutId)
            .UpdateAsync(u => u
                .Set(l => l.Status, EntityStatus.Deleted)
                .Set(l => l.UpdatedOnUtc, DateTime.UtcNow));
        
        return true;
    }
}
