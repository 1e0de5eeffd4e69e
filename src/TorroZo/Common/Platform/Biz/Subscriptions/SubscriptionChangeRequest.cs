namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>A requested tier change of a subscription, with its proration and when it takes effect.</summary>
public class SubscriptionChangeRequest : BaseEntity
{
    public DbObjectId SubscriptionId { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public SubscriptionChangeType ChangeType { get; set; }
    public DbObjectId CurrentProductId { get; set; }
    public decimal CurrentRecurringAmount { get; set; }
    /// <summary>The recurring amount before the change, as the change logs read it; the same as <see cref="CurrentRecurringAmount"/>.</summary>
    public decimal OldRecurringAmount => CurrentRecurringAmount;
    public DbObjectId NewProductId { get; set; }
    public decimal NewRecurringAmount { get; set; }
    public decimal? ProrationAmount { get; set; }
    public SubscriptionChangeEffectiveDate EffectiveDate { get; set; }
    public DateTime? ScheduledEffectiveDateUtc { get; set; }
    public DateTime RequestedOnUtc { get; set; }
    public new SubscriptionChangeStatus Status { get; set; }
    public bool RequiresProration { get; set; }
    public ProrationDirection ProrationDirection { get; set; }
    public string ProrationCalculationDetails { get; set; } = string.Empty;
    public DateTime? CompletedOnUtc { get; set; }
    public DateTime? AppliedAtUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public string? Reason { get; set; }
}
