namespace TorroZo.DTOs.Campaigns;

/// <summary>An account (merchant) a campaign can be sent for.</summary>
public class CampaignAccountDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
