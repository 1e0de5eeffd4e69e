namespace TorroZo.Biz.Shipping;

/// <summary>
/// A handling fee charged to a tenant for one event on one subject; at most one per
/// (tenant, event, subject). A reversed posting is kept with status Inactive.
/// </summary>
public class HandlingFeePosting : BaseEntity
{
    public string TenantId { get; set; } = string.Empty;

    public HandlingFeeEventType EventType { get; set; }

    public string SubjectId { get; set; } = string.Empty;

    public string LineItemName { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public string Currency { get; set; } = string.Empty;
}
