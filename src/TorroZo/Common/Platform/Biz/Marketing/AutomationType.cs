namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>What a marketing automation sends.</summary>
public enum AutomationType
{
    Email,
    Sms,
    Push
}
