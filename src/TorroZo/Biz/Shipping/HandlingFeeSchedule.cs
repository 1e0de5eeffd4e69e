namespace TorroZo.Biz.Shipping;

/// <summary>A tenant's handling-fee rules; the active schedule is the one with status Active.</summary>
public class HandlingFeeSchedule : BaseEntity
{
    public string TenantId { get; set; } = string.Empty;

    public List<HandlingFeeRule> Rules { get; set; } = [];

    /// <summary>
    /// The schedule a tenant has before it composes its own: one line item per event, with no
    /// amount or rate, so nothing is charged until the tenant sets one.
    /// </summary>
    public static HandlingFeeSchedule CreateRatifiedDefault(string tenantId, string currency) => new()
    {
        TenantId = tenantId,
        Rules = Enum.GetValues<HandlingFeeEventType>()
            .Select(e => new HandlingFeeRule { EventType = e, LineItemName = $"{e} handling fee", Currency = currency })
            .ToList()
    };
}
