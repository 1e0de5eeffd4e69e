namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Where a simple A/B test stands.</summary>
public enum TestStatus
{
    Draft,
    Running
}
