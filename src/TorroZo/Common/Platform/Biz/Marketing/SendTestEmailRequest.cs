namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Where a test e-mail goes, and the values of its {{variables}}.</summary>
public class SendTestEmailRequest
{
    public string ToEmail { get; set; } = string.Empty;
    public Dictionary<string, string>? TestVariables { get; set; }
}
