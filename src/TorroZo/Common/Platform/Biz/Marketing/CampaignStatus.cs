namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Where a lead-nurturing campaign stands; a new one is active.</summary>
public enum CampaignStatus
{
    Active,
    Paused,
    Completed
}
