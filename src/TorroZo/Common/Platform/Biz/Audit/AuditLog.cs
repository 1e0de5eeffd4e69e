namespace TorroZo.Common.Platform.Biz.Audit;

/// <summary>
/// One audit row: who did what to which resource, from where, and whether it succeeded.
/// </summary>
public class AuditLog : BaseEntity
{
    public string EventCategory { get; set; } = string.Empty;

    public string EventType { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public string ResourceType { get; set; } = string.Empty;

    public string ResourceId { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public string UserAgent { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }

    public string? Details { get; set; }

    public string? OldValues { get; set; }

    public string? NewValues { get; set; }

    public DateTime RecordedAt { get; set; }

    public AuditLog ShallowCopy() => (AuditLog)MemberwiseClone();
}

/// <summary>
/// Reads the <c>key=value; ...</c> details of an audit row.
/// </summary>
public static class AuditDenialDetails
{
    /// <summary>
    /// Whether the details record an access refusal: an <c>outcome</c> of CrossTenantDenied or NotFound.
    /// </summary>
    public static bool LooksLikeRefusal(string? details)
        => details != null && details.Split(';').Select(part => part.Trim())
            .Any(part => part is "outcome=CrossTenantDenied" or "outcome=NotFound");
}
