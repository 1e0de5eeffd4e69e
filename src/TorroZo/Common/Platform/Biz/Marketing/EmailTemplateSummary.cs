/*
 * Lists an e-mail template without its content: id as a string, category, subject, status, usage
 * figures and tags. EmailTemplateDetailResponse inherits all of these, so a field added here also
 * appears in detail responses.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>An e-mail template as listed.</summary>
public class EmailTemplateSummary
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public EmailTemplateCategory Category { get; set; }
    public string Subject { get; set; } = string.Empty;
    public EmailTemplateStatus Status { get; set; }
    public bool IsSystemTemplate { get; set; }
    public string? ThumbnailUrl { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public int UsageCount { get; set; }
    public List<string> Tags { get; set; } = [];
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
