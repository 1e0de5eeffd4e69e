/*
 * Holds the fields a caller sets on a new EmailTemplate; status, usage, system flag and audit
 * fields are not in it. Variables and Tags may be null, while the entity stores variables as JSON
 * text and tags as a non-null list.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A new e-mail template.</summary>
public class CreateEmailTemplateRequest
{
    public string Name { get; set; } = string.Empty;
    public EmailTemplateCategory Category { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string FromName { get; set; } = string.Empty;
    public string FromEmail { get; set; } = string.Empty;
    public string? ReplyToEmail { get; set; }
    public string HtmlContent { get; set; } = string.Empty;
    public string? PlainTextContent { get; set; }
    public string? DesignJson { get; set; }
    public List<string>? Variables { get; set; }
    public string? PreviewText { get; set; }
    public List<string>? Tags { get; set; }
    public string? Notes { get; set; }
}
