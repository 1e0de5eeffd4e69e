/*
 * Holds one subscription as settable properties: merchant and customer ids with copies of their
 * names, the product and billing terms, trial and period dates, cancellation and pause details,
 * payment totals and failures, and applied offers. No property is worked out from another, so
 * callers must keep related fields in step.
 */
namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>A customer's subscription with a merchant.</summary>
public class Subscription : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CustomerId { get; set; }

    public string SubscriptionNumber { get; set; } = string.Empty;
    /// <summary>
    /// Declared new, so it hides any Status of BaseEntity: code holding the object as a BaseEntity
    /// reads that other member, not this one.
    /// </summary>
    public new SubscriptionStatus Status { get; set; }
    public string? OwnerMerchantName { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public DbObjectId ProductId { get; set; }
    public string? ProductName { get; set; }
    public DbObjectId? OriginatingOrderId { get; set; }

    public BillingCyclePeriod BillingPeriod { get; set; }
    /// <summary>
    /// Starts at 1 on a new instance; CurrencyCode below likewise starts as GBP.
    /// </summary>
    public int BillingInterval { get; set; } = 1;
    public SubscriptionBillingType BillingType { get; set; }
    public string CurrencyCode { get; set; } = "GBP";
    /// <summary>The amount charged each period.</summary>
    public decimal RecurringAmount { get; set; }
    /// <summary>The undiscounted amount each period; offers are worked out from it.</summary>
    public decimal RegularRecurringAmount { get; set; }

    /// <summary>
    /// HasTrialPeriod is not tied to the nullable trial fields; setting one leaves the others as
    /// they are.
    /// </summary>
    public bool HasTrialPeriod { get; set; }
    public int? TrialPeriodDays { get; set; }
    public DateTime? TrialStartUtc { get; set; }
    public DateTime? TrialEndUtc { get; set; }

    public DateTime CurrentPeriodStartUtc { get; set; }
    public DateTime CurrentPeriodEndUtc { get; set; }
    public DateTime? NextBillingDateUtc { get; set; }
    public bool AutoRenew { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// All cancellation fields are nullable; CancelledOnUtc and CancelledAtUtc are separate values,
    /// and nothing here copies one to the other.
    /// </summary>
    public DateTime? CancellationRequestedOnUtc { get; set; }
    public SubscriptionCancellationType? CancellationType { get; set; }
    public string? CancellationReason { get; set; }
    public DateTime? CancelledOnUtc { get; set; }
    /// <summary>When a trial that ended without auto-renew was cancelled.</summary>
    public DateTime? CancelledAtUtc { get; set; }
    public DateTime? ScheduledCancellationDateUtc { get; set; }

    public DateTime? PausedOnUtc { get; set; }
    public DateTime? PausedUntilUtc { get; set; }
    public string? PauseReason { get; set; }
    public string? Notes { get; set; }

    public int TotalBillingCyclesCompleted { get; set; }
    public decimal TotalAmountBilled { get; set; }
    public int FailedPaymentAttempts { get; set; }
    public DateTime? LastFailedPaymentAttemptUtc { get; set; }
    public string? LastPaymentErrorMessage { get; set; }
    /// <summary>
    /// Nullable, unlike FailedPaymentAttempts, so a subscription that was never retried can hold
    /// null instead of 0.
    /// </summary>
    public int? PaymentRetryCount { get; set; }
    public DateTime? LastPaymentRetryUtc { get; set; }

    public DbObjectId? PaymentSolutionId { get; set; }
    /// <summary>The tokenised payment method the gateway charges.</summary>
    public string? PaymentMethodToken { get; set; }

    /// <summary>
    /// May be null as well as empty, so readers must check for null before listing offers.
    /// </summary>
    public List<SubscriptionAppliedOffer>? AppliedOffers { get; set; }
}
