namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One run of a marketing automation.</summary>
public class AutomationExecutionLogEntry
{
}
