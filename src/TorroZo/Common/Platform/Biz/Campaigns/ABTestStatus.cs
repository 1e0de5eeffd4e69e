namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>Where a campaign's A/B test stands; declaring a winner completes it.</summary>
public enum ABTestStatus
{
    Draft,
    Running,
    Completed
}
