namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>How engaged a lead is, from its score.</summary>
public enum EngagementLevel
{
    Low,
    Medium,
    High
}
