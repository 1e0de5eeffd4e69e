/*
 * Describes a partial update of an e-mail template; every property is nullable, so a field left
 * unset can be told apart from one given a value.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The template fields to change; a null field stays as it is.</summary>
public class UpdateEmailTemplateRequest
{
    public string? Name { get; set; }
    public EmailTemplateCategory? Category { get; set; }
    public string? Subject { get; set; }
    public string? FromName { get; set; }
    public string? FromEmail { get; set; }
    public string? ReplyToEmail { get; set; }
    public string? HtmlContent { get; set; }
    public string? PlainTextContent { get; set; }
    public string? DesignJson { get; set; }
    /// <summary>
    /// The lists are nullable too, so null is kept apart from an empty list.
    /// </summary>
    public List<string>? Variables { get; set; }
    public EmailTemplateStatus? Status { get; set; }
    public string? PreviewText { get; set; }
    public List<string>? Tags { get; set; }
    public string? Notes { get; set; }
}
