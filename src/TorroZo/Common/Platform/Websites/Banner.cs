namespace TorroZo.Common.Platform.Websites;

/// <summary>
/// A merchant's promotional banner shown at a placement (e.g. "home"), optionally only between its
/// start and end dates, with its impression and click counts.
/// </summary>
public class Banner : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    public string Placement { get; set; } = "home";

    public string ImageUrl { get; set; } = string.Empty;

    public BannerLinkType LinkType { get; set; }

    public string? LinkValue { get; set; }

    public int SortOrder { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public long Impressions { get; set; }

    public long Clicks { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DbObjectId CreatedBy { get; set; }

    public DbObjectId UpdatedBy { get; set; }
}
