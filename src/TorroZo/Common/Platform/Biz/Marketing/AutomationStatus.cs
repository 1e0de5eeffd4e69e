namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Where a marketing automation stands; only an active one can be triggered.</summary>
public enum AutomationStatus
{
    Draft,
    Active,
    Paused
}
