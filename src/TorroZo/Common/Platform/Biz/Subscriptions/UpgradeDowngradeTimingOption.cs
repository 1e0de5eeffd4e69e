namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>When a requested tier change is to be made: now, or at the end of the current period.</summary>
public enum UpgradeDowngradeTimingOption
{
    Immediate,
    EndOfPeriod
}
