namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The name of a template's copy.</summary>
public class CloneEmailTemplateRequest
{
    public string NewName { get; set; } = string.Empty;
}
