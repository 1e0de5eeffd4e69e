/*
 * Extends EmailTemplateSummary with sender, content, design and notes, so a detail view also
 * carries every summary field; Variables is a list of strings here, where the entity keeps JSON
 * text.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>An e-mail template with its content and variables.</summary>
public class EmailTemplateDetailResponse : EmailTemplateSummary
{
    public string FromName { get; set; } = string.Empty;
    public string FromEmail { get; set; } = string.Empty;
    public string? ReplyToEmail { get; set; }
    public string HtmlContent { get; set; } = string.Empty;
    public string? PlainTextContent { get; set; }
    public string? DesignJson { get; set; }
    public List<string> Variables { get; set; } = [];
    public string? PreviewText { get; set; }
    public string? Notes { get; set; }
}
