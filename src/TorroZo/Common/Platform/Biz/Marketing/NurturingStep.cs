namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One step of a lead-nurturing campaign: what to do, some days after the one before.</summary>
public class NurturingStep
{
    public int DelayDays { get; set; }
    public string Action { get; set; } = string.Empty;
}
