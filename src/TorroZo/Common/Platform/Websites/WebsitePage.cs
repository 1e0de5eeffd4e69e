namespace TorroZo.Common.Platform.Websites;

/// <summary>
/// One version of a site page, found by its slug (unique per site); only a Live version is served.
/// </summary>
public class WebsitePage : BaseEntity
{
    public DbObjectId SiteId { get; set; }

    public string Slug { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string? ContentJson { get; set; }

    public PageStatus PageStatus { get; set; }

    public int Version { get; set; }

    public DbObjectId? ParentVersionId { get; set; }

    public string? SeoMeta { get; set; }

    public string? OpenGraphMeta { get; set; }

    public string? TwitterCardMeta { get; set; }

    public string? JsonLdData { get; set; }

    public Dictionary<string, object>? CustomProperties { get; set; }

    public bool RequiresAuthentication { get; set; }

    public List<string>? AllowedRoles { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? PublishedOnUtc { get; set; }

    public DbObjectId CreatedBy { get; set; }

    public DbObjectId UpdatedBy { get; set; }
}
