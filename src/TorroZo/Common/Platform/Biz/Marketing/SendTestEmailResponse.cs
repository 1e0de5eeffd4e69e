namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The outcome of a test e-mail, with the rendered HTML.</summary>
public class SendTestEmailResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? RenderedHtml { get; set; }
}
