namespace TorroZo.Common.Platform.Websites;

/// <summary>
/// One version of a site's layout (header, footer, sidebars); one version per site is active.
/// </summary>
public class WebsiteLayout : BaseEntity
{
    public DbObjectId SiteId { get; set; }

    public int Version { get; set; }

    public DbObjectId? ParentVersionId { get; set; }

    public bool IsActive { get; set; }

    public string? LayoutJson { get; set; }

    public string? HeaderJson { get; set; }

    public string? FooterJson { get; set; }

    public string? LeftSidebarJson { get; set; }

    public string? RightSidebarJson { get; set; }

    public Dictionary<string, object>? CustomProperties { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DbObjectId CreatedBy { get; set; }

    public DbObjectId UpdatedBy { get; set; }
}
