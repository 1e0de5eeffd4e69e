namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A manual run of a marketing automation.</summary>
public class TriggerAutomationRequest
{
}
