namespace TorroZo.DTOs.Campaigns;

/// <summary>How many recipients a segment has in an account.</summary>
public class CampaignCountDto
{
    public string SegmentKey { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public int RecipientCount { get; set; }
}
