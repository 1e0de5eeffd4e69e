/*
 * Stores a merchant's e-mail template as an entity built on BaseEntity; EmailTemplateSummary and
 * EmailTemplateDetailResponse expose it with a string Id and its variables as a list.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's marketing e-mail: subject, sender, HTML with {{variable}} placeholders.</summary>
public class EmailTemplate : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public EmailTemplateCategory Category { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string FromName { get; set; } = string.Empty;
    public string FromEmail { get; set; } = string.Empty;
    public string? ReplyToEmail { get; set; }
    public string HtmlContent { get; set; } = string.Empty;
    public string? PlainTextContent { get; set; }
    public string? DesignJson { get; set; }
    /// <summary>
    /// Variables are kept as JSON text that defaults to an empty array, not as a list of strings.
    /// </summary>
    public string VariablesJson { get; set; } = "[]";
    public string? PreviewText { get; set; }
    public List<string> Tags { get; set; } = [];
    public string? Notes { get; set; }
    /// <summary>
    /// Declared with new, so it hides a Status inherited from BaseEntity; code that holds the
    /// template as a BaseEntity reads that member, not this one. Left unset, it is Draft, the first
    /// EmailTemplateStatus member.
    /// </summary>
    public new EmailTemplateStatus Status { get; set; }
    public bool IsSystemTemplate { get; set; }
    public string? ThumbnailUrl { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public int UsageCount { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public DbObjectId CreatedBy { get; set; }
    public DbObjectId UpdatedBy { get; set; }
}
