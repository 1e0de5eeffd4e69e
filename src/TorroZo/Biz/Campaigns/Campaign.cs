namespace TorroZo.Biz.Campaigns;

/// <summary>A merchant's marketing campaign, of a type (e.g. "email"), with its status.</summary>
public class Campaign : BaseEntity
{
    /// <summary>Where a campaign stands.</summary>
    public enum CampaignStatus
    {
        Draft,
        Scheduled,
        Active,
        Paused,
        Completed
    }

    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Type { get; set; }
    public new CampaignStatus Status { get; set; }
}
