/*
 * Manages the lifecycle of subscription records. Two creation paths build a new subscription,
 * derive its first period through CalculateInitialPeriodDates and save it. Each state-change
 * method loads a subscription by subscription id and merchant id, checks its current status,
 * changes fields and writes it back. The query methods pass straight through to the repository.
 * CalculateNextPeriodEnd is the single date rule shared by creation, period advance, reactivation
 * and trial conversion. ProcessExpiringTrialsAsync is a batch pass that first converts or cancels
 * trials whose end has passed, then logs warnings for trials nearing their end, and gathers counts
 * in a TrialExpirationResult.
 */
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Data.Platform.Biz.Subscriptions;

namespace TorroZo.Services.Platform.Biz.Subscriptions;

/// <summary>
/// Service for managing subscription lifecycle
/// </summary>
public class SubscriptionService : IOEliteService
{
    /// <summary>
    /// Every read and write in this class goes through this repository, and lookups pass both the
    /// subscription id and the merchant id.
    /// </summary>
    private readonly SubscriptionRepository _subscriptionRepository;
    /// <summary>
    /// Supplies the number for each new subscription, keyed by merchant.
    /// </summary>
    private readonly Services.Platform.Accounts.NumberGenerationService _numberGenerationService;

    /// <summary>
    /// Keeps the subscription repository and the number generator that the methods below rely on.
    /// </summary>
    public SubscriptionService(
        SubscriptionRepository repository,
        SubscriptionBillingRecordRepository billingRepository,
        Services.Platform.Accounts.NumberGenerationService numberGenerationService)
    {
        _subscriptionRepository = repository;
        _numberGenerationService = numberGenerationService;
    }

    #region Subscription Creation

    /// <summary>
    /// Create a new subscription from a product and customer
    /// </summary>
    public async Task<Subscription> CreateSubscriptionAsync(
        DbObjectId productId,
        DbObjectId customerId,
        DbObjectId merchantId,
        DbObjectId priceId,
        BillingCyclePeriod billingCycle,
        DateTime startDate,
        DateTime? trialEndDate = null,
        DbObjectId? discountId = null,
        DbObjectId? offerId = null,
        Dictionary<string, string>? metadata = null)
    {
        // Starts with a zero amount, GBP currency and an interval of one. The Incomplete status is
        // overwritten by CalculateInitialPeriodDates with Trial or Active before saving.
        // TrialPeriodDays is the whole days between start and trial end, truncated: a start at
        // 09:00 and a trial end at 08:00 fourteen days later gives 13.958 days, stored as 13.
        var subscription = new Subscription
        {
            SubscriptionNumber = await GenerateSubscriptionNumberAsync(merchantId),
            Status = SubscriptionStatus.Incomplete,
            OwnerMerchantId = merchantId,
            CustomerId = customerId,
            ProductId = productId,
            BillingPeriod = billingCycle,
            BillingInterval = 1,
            CurrencyCode = "GBP",
            RecurringAmount = 0m,
            RegularRecurringAmount = 0m,
            HasTrialPeriod = trialEndDate.HasValue,
            TrialPeriodDays = trialEndDate.HasValue
                ? (int)(trialEndDate.Value - startDate).TotalDays
                : null,
            BillingType = SubscriptionBillingType.Recurring,
            AutoRenew = true,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };

        // Calculate initial periods
        CalculateInitialPeriodDates(subscription, startDate);

        // A null from the repository becomes a generic exception, so callers receive either a
        // saved subscription or an exception.
        return await _subscriptionRepository.CreateAsync(subscription) 
            ?? throw new Exception("Failed to create subscription");
    }

    /// <summary>
    /// Create subscription from a subscription order
    /// </summary>
    public async Task<Subscription> CreateSubscriptionFromOrderAsync(
        DbObjectId orderId,
        DbObjectId customerId,
        DbObjectId productId,
        DbObjectId merchantId,
        Product product,
        Price price,
        DateTime orderDateUtc)
    {
        // Amount and currency come from the price, with GBP used when the price has no currency. A
        // Trial price gives a fixed 14-day trial. The billing period comes from
        // GetBillingPeriodFromPrice, which returns Monthly. The order date serves as both the
        // creation time and the start of the first period, so the timestamps follow the order
        // rather than the clock.
        var subscription = new Subscription
        {
            SubscriptionNumber = await GenerateSubscriptionNumberAsync(merchantId),
            Status = SubscriptionStatus.Incomplete,
            OwnerMerchantId = merchantId,
            CustomerId = customerId,
            ProductId = productId,
            OriginatingOrderId = orderId,
            BillingPeriod = GetBillingPeriodFromPrice(price),
            BillingInterval = 1,
            RegularRecurringAmount = price.UnitPrice,
            RecurringAmount = price.UnitPrice,
            CurrencyCode = price.Currency?.ThreeLetterCode ?? "GBP",
            HasTrialPeriod = price.PricePurpose == PricePurpose.Trial,
            TrialPeriodDays = price.PricePurpose == PricePurpose.Trial ? 14 : null,
            BillingType = SubscriptionBillingType.Recurring,
            AutoRenew = true,
            CreatedOnUtc = orderDateUtc,
            UpdatedOnUtc = orderDateUtc
        };

        // With a Trial price, the first period runs from the order date to 14 days later.
        // Otherwise it runs one calendar month from the order date.
        CalculateInitialPeriodDates(subscription, orderDateUtc);

        return await _subscriptionRepository.CreateAsync(subscription)
            ?? throw new Exception("Failed to create subscription");
    }

    #endregion

    #region Subscription Status Management

    /// <summary>
    /// Activate a subscription (move from Incomplete or Trial to Active)
    /// </summary>
    public async Task<Subscription> ActivateSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        // A null result, whether the id is unknown or does not match this merchant in the
        // repository's lookup, is reported as NotFoundException.
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        // Only Incomplete or Trial can be activated. For a Trial subscription only the status
        // changes; the trial dates and period dates stay as they were.
        if (subscription.Status != SubscriptionStatus.Incomplete &&
            subscription.Status != SubscriptionStatus.Trial)
            throw new InvalidOperationException(
                $"Cannot activate subscription with status {subscription.Status}");

        subscription.Status = SubscriptionStatus.Active;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to update subscription");
    }

    /// <summary>
    /// Cancel a subscription
    /// </summary>
    public async Task<Subscription> CancelSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        SubscriptionCancellationType cancellationType,
        string? reason = null,
        DateTime? scheduledCancellationDate = null)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        // Cancelled is the only status refused. A PendingCancellation subscription can be
        // cancelled again, which overwrites the earlier request fields.
        if (subscription.Status == SubscriptionStatus.Cancelled)
            throw new InvalidOperationException("Subscription is already cancelled");

        // These changes live only on the loaded object. If the Scheduled branch throws, nothing is
        // saved, because UpdateAsync is never reached.
        subscription.CancellationRequestedOnUtc = DateTime.UtcNow;
        subscription.CancellationType = cancellationType;
        subscription.CancellationReason = reason;

        // A cancellation type outside the three cases matches no branch. In that case only the
        // request fields and the timestamp change, and the status stays as it was.
        switch (cancellationType)
        {
            // Immediate ends the subscription now and clears the next billing date, so this record
            // has no further billing due.
            case SubscriptionCancellationType.Immediate:
                subscription.Status = SubscriptionStatus.Cancelled;
                subscription.CancelledOnUtc = DateTime.UtcNow;
                subscription.NextBillingDateUtc = null;
                break;

            // AtEndOfPeriod keeps the current period running, marks the subscription
            // PendingCancellation, stops auto-renew, and uses the current period end as the
            // cancellation date.
            case SubscriptionCancellationType.AtEndOfPeriod:
                subscription.Status = SubscriptionStatus.PendingCancellation;
                subscription.AutoRenew = false;
                subscription.ScheduledCancellationDateUtc = subscription.CurrentPeriodEndUtc;
                break;

            // Scheduled requires an explicit date. That date is not compared with the current
            // period or with the current time.
            case SubscriptionCancellationType.Scheduled:
                if (scheduledCancellationDate == null)
                    throw new ArgumentException("Scheduled cancellation date is required");

                subscription.Status = SubscriptionStatus.PendingCancellation;
                subscription.AutoRenew = false;
                subscription.ScheduledCancellationDateUtc = scheduledCancellationDate;
                break;
        }

        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to cancel subscription");
    }

    /// <summary>
    /// Pause a subscription
    /// </summary>
    public async Task<Subscription> PauseSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        DateTime? pausedUntilUtc = null,
        string? reason = null)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        // Only Active subscriptions can be paused. A null pausedUntilUtc stores an open-ended
        // pause, and the period and billing dates are not touched.
        if (subscription.Status != SubscriptionStatus.Active)
            throw new InvalidOperationException(
                $"Cannot pause subscription with status {subscription.Status}");

        subscription.Status = SubscriptionStatus.Paused;
        subscription.PausedOnUtc = DateTime.UtcNow;
        subscription.PausedUntilUtc = pausedUntilUtc;
        subscription.PauseReason = reason;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to pause subscription");
    }

    /// <summary>
    /// Resume a paused subscription
    /// </summary>
    public async Task<Subscription> ResumeSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        if (subscription.Status != SubscriptionStatus.Paused)
            throw new InvalidOperationException("Subscription is not paused");

        // Restores Active and clears all pause fields. The current period and next billing date
        // keep their values from before the pause, so time spent paused is not added to them.
        subscription.Status = SubscriptionStatus.Active;
        subscription.PausedOnUtc = null;
        subscription.PausedUntilUtc = null;
        subscription.PauseReason = null;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to resume subscription");
    }

    /// <summary>
    /// Extend trial period
    /// </summary>
    public async Task<Subscription> ExtendTrialAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        int additionalDays)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        if (subscription.Status != SubscriptionStatus.Trial)
            throw new InvalidOperationException(
                "Subscription is not in trial period");

        if (subscription.TrialEndUtc == null)
            throw new InvalidOperationException("Subscription has no trial end date");

        // The end date and the day count move by the same amount: a 14-day trial extended by 7
        // ends 7 days later and records 21 days. A negative value shortens the trial. Only the
        // trial fields change; the period end and next billing date keep their earlier values.
        subscription.TrialEndUtc = subscription.TrialEndUtc.Value.AddDays(additionalDays);
        // A missing day count is treated as zero, so the stored count becomes just the extension.
        subscription.TrialPeriodDays = (subscription.TrialPeriodDays ?? 0) + additionalDays;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to extend trial");
    }

    #endregion

    #region Subscription Queries

    /// <summary>
    /// Get subscription by ID
    /// </summary>
    public async Task<Subscription> GetSubscriptionDetailsAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        // Unlike the state-change methods, this returns whatever the repository gives, with no
        // not-found check.
        return await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
    }

    /// <summary>
    /// Get subscriptions due for billing
    /// </summary>
    public async Task<List<Subscription>> GetSubscriptionsDueForBillingAsync(
        DateTime? asOfDate = null)
    {
        // A missing date means the current UTC time; passing a date runs the same query for
        // another moment.
        var checkDate = asOfDate ?? DateTime.UtcNow;
        
        return await _subscriptionRepository.GetSubscriptionsDueForBillingAsync(checkDate);
    }

    /// <summary>
    /// Get subscription by ID
    /// </summary>
    public async Task<Subscription> GetByIdAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        return await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
    }

    /// <summary>
    /// Get subscriptions by customer ID
    /// </summary>
    public async Task<List<Subscription>> GetByCustomerIdAsync(
        DbObjectId customerId,
        DbObjectId merchantId)
    {
        return await _subscriptionRepository.GetByCustomerIdAsync(customerId, merchantId);
    }

    /// <summary>
    /// Get subscription statistics
    /// </summary>
    public async Task<SubscriptionStatistics> GetStatisticsAsync(DbObjectId merchantId)
    {
        return await _subscriptionRepository.GetStatisticsAsync(merchantId);
    }

    /// <summary>
    /// Get subscriptions by status
    /// </summary>
    public async Task<List<Subscription>> GetSubscriptionsByStatusAsync(
        SubscriptionStatus status)
    {
        // This query takes no merchant id, and the argument passed caps the result at 1000
        // subscriptions.
        return await _subscriptionRepository.GetByStatusAsync(status, 1000);
    }

    /// <summary>
    /// Query subscriptions with filters and pagination
    /// </summary>
    public async Task<(List<Subscription> subscriptions, long totalCount)> QuerySubscriptionsAsync(
        DbObjectId merchantId,
        DbObjectId? customerId = null,
        DbObjectId? productId = null,
        SubscriptionStatus? status = null,
        int page = 1,
        int pageSize = 50)
    {
        // Filters, page and page size are passed to the repository unchanged.
        return await _subscriptionRepository.QuerySubscriptionsAsync(
            merchantId, customerId, productId, status, page, pageSize);
    }

    #endregion

    #region Subscription Updates

    /// <summary>
    /// Update subscription details
    /// </summary>
    public async Task<Subscription> UpdateSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        Dictionary<string, string>? metadata,
        string? notes)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        // A null notes argument keeps the existing notes, while an empty string replaces them. The
        // timestamp is updated either way.
        if (notes != null)
            subscription.Notes = notes;

        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to update subscription");
    }

    /// <summary>
    /// Advance to next billing period
    /// </summary>
    public async Task<Subscription> AdvanceToNextPeriodAsync(
        Subscription subscription)
    {
        // The old period end becomes the new start, so periods follow each other without gaps. For
        // example, a monthly period ending on the 15th yields a new period that ends on the 15th
        // of the next month, which is also the next billing date.
        subscription.CurrentPeriodStartUtc = subscription.CurrentPeriodEndUtc;
        subscription.CurrentPeriodEndUtc = CalculateNextPeriodEnd(
            subscription.CurrentPeriodStartUtc,
            subscription.BillingPeriod,
            subscription.BillingInterval);
        subscription.NextBillingDateUtc = subscription.CurrentPeriodEndUtc;
        // Counts one completed cycle per call, so calling this twice for one payment advances two
        // periods.
        subscription.TotalBillingCyclesCompleted++;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to advance subscription");
    }

    /// <summary>
    /// Mark subscription as past due after failed payment
    /// </summary>
    public async Task<Subscription> MarkAsPastDueAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        string errorMessage)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        // No status check is made. Each call adds one to the failure count and overwrites the last
        // failure time and error message.
        subscription.Status = SubscriptionStatus.PastDue;
        subscription.FailedPaymentAttempts++;
        subscription.LastFailedPaymentAttemptUtc = DateTime.UtcNow;
        subscription.LastPaymentErrorMessage = errorMessage;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to mark as past due");

    }

    /// <summary>
    /// Reactivate a cancelled or pending cancellation subscription
    /// </summary>
    public async Task<Subscription> ReactivateSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        if (subscription.Status != SubscriptionStatus.Cancelled &&
            subscription.Status != SubscriptionStatus.PendingCancellation)
            throw new InvalidOperationException(
                $"Cannot reactivate subscription with status {subscription.Status}");

        // Reactivate the subscription
        subscription.Status = SubscriptionStatus.Active;
        // Clears every cancellation field set by CancelSubscriptionAsync except
        // CancellationRequestedOnUtc.
        subscription.AutoRenew = true;
        subscription.CancelledOnUtc = null;
        subscription.CancellationType = null;
        subscription.CancellationReason = null;
        subscription.ScheduledCancellationDateUtc = null;

        // Recalculate billing period if needed
        if (subscription.NextBillingDateUtc == null || 
            subscription.NextBillingDateUtc < DateTime.UtcNow)
        {
            // An Immediate cancellation leaves no next billing date, and a date in the past would
            // be due at once, so both cases start a fresh period from now. A PendingCancellation
            // subscription with a future billing date keeps its current period.
            subscription.CurrentPeriodStartUtc = DateTime.UtcNow;
            subscription.CurrentPeriodEndUtc = CalculateNextPeriodEnd(
                subscription.CurrentPeriodStartUtc,
                subscription.BillingPeriod,
                subscription.BillingInterval);
            subscription.NextBillingDateUtc = subscription.CurrentPeriodEndUtc;
        }

        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to reactivate subscription");
    }

    /// <summary>
    /// Update payment method for subscription
    /// </summary>
    public async Task<Subscription> UpdatePaymentMethodAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        DbObjectId? paymentSolutionId,
        string paymentMethodToken)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            subscriptionId, merchantId);

        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        // Both values are replaced exactly as given, so a null solution id clears the stored one.
        // The status is not checked.
        subscription.PaymentSolutionId = paymentSolutionId;
        subscription.PaymentMethodToken = paymentMethodToken;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        return await _subscriptionRepository.UpdateAsync(subscription)
            ?? throw new Exception("Failed to update payment method");
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Generate a unique subscription number
    /// </summary>
    private async Task<string> GenerateSubscriptionNumberAsync(DbObjectId merchantId)
    {
        // Numbering is delegated to the number generation service, scoped by merchant.
        return await _numberGenerationService.GenerateSubscriptionNumberAsync(merchantId);
    }

    /// <summary>
    /// Get billing period from price configuration
    /// </summary>
    private BillingCyclePeriod GetBillingPeriodFromPrice(Price price)
    {
        // Default to monthly
        return BillingCyclePeriod.Monthly;
    }

    /// <summary>
    /// Calculate initial period dates for a subscription
    /// </summary>
    private void CalculateInitialPeriodDates(
        Subscription subscription,
        DateTime startDateUtc)
    {
        // The trial path needs both the flag and a day count. The trial then covers the whole
        // first period and billing falls due at its end: a 14-day trial gives a trial end, period
        // end and next billing date all 14 days after the start. Without a trial the status is
        // Active and the first paid period starts at once. Either way this overrides the
        // Incomplete status set by both creation methods.
        if (subscription.HasTrialPeriod && subscription.TrialPeriodDays.HasValue)
        {
            subscription.Status = SubscriptionStatus.Trial;
            subscription.TrialStartUtc = startDateUtc;
            subscription.TrialEndUtc = startDateUtc.AddDays(subscription.TrialPeriodDays.Value);
            subscription.CurrentPeriodStartUtc = startDateUtc;
            subscription.CurrentPeriodEndUtc = subscription.TrialEndUtc.Value;
            subscription.NextBillingDateUtc = subscription.TrialEndUtc.Value;
        }
        else
        {
            subscription.Status = SubscriptionStatus.Active;
            subscription.CurrentPeriodStartUtc = startDateUtc;
            subscription.CurrentPeriodEndUtc = CalculateNextPeriodEnd(
                startDateUtc,
                subscription.BillingPeriod,
                subscription.BillingInterval);
            subscription.NextBillingDateUtc = subscription.CurrentPeriodEndUtc;
        }
    }

    /// <summary>
    /// Calculate the end date of the next period
    /// </summary>
    private DateTime CalculateNextPeriodEnd(
        DateTime currentPeriodStart,
        BillingCyclePeriod period,
        int interval)
    {
        // Adds interval units of the period to the start. Months and years use calendar
        // arithmetic, so a monthly period starting on the 31st ends on the 30th of a 30-day month,
        // and the next advance starts from that 30th. Any other enum value throws
        // ArgumentException, which then surfaces from every caller.
        return period switch
        {
            BillingCyclePeriod.Daily => currentPeriodStart.AddDays(interval),
            BillingCyclePeriod.Weekly => currentPeriodStart.AddDays(7 * interval),
            BillingCyclePeriod.Monthly => currentPeriodStart.AddMonths(interval),
            BillingCyclePeriod.Yearly => currentPeriodStart.AddYears(interval),
            _ => throw new ArgumentException($"Invalid billing period: {period}")
        };
    }

    #endregion

    #region Trial Expiration Processing

    /// <summary>
    /// Process expiring trials - convert or cancel subscriptions with expired trials
    /// </summary>
    public async Task<TrialExpirationResult> ProcessExpiringTrialsAsync(
        int warningDays,
        CancellationToken cancellationToken = default)
    {
        // StartedAtUtc is set before any work, so the result covers the whole run.
        var result = new TrialExpirationResult
        {
            StartedAtUtc = DateTime.UtcNow
        };

        try
        {
            // One timestamp is shared by both passes. The expiry pass takes ends at or before it
            // and the warning pass takes ends after it, so no trial falls into both.
            var now = DateTime.UtcNow;

            // Find expired trials that need to be converted/cancelled
            var expiredTrials = await _subscriptionRepository
                .GetExpiringTrialsAsync(0); // Trials that expired today or earlier

            // Each returned entry is checked again against now. An entry whose trial end is
            // missing or still ahead is skipped without being counted.
            foreach (var subscription in expiredTrials)
            {
                // Cancellation stops the loop between subscriptions but does not abort the run.
                // The warning list is still fetched, its loop exits at its first entry, and the
                // result is returned normally.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    if (subscription.TrialEndUtc.HasValue && 
                        subscription.TrialEndUtc.Value <= now)
                    {
                        // ExpireTrialSubscriptionAsync does not inspect the repository's return
                        // value, so the count rises whenever no exception is thrown.
                        await ExpireTrialSubscriptionAsync(subscription);
                        result.ExpiredCount++;
                        result.ExpiredSubscriptionIds.Add(subscription.Id.ToString());

                        Console.WriteLine(
                            $"[TrialExpiration] Expired trial for subscription {subscription.SubscriptionNumber}");
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one subscription is counted and its id recorded, and the loop
                    // goes on with the next one.
                    result.FailedCount++;
                    result.FailedSubscriptionIds.Add(subscription.Id.ToString());
                    Console.WriteLine(
                        $"[TrialExpiration] Error expiring trial {subscription.SubscriptionNumber}: {ex.Message}");
                }
            }

            // Send warnings for approaching trial expirations
            var approachingTrials = await _subscriptionRepository
                .GetExpiringTrialsAsync(warningDays);

            foreach (var subscription in approachingTrials)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // The status must still be Trial. This excludes subscriptions that the first
                    // pass converted or cancelled, even if the repository returns them again.
                    if (subscription.TrialEndUtc.HasValue && 
                        subscription.TrialEndUtc.Value > now &&
                        subscription.Status == SubscriptionStatus.Trial)
                    {
                        // Remaining days are truncated toward zero: 2 days and 23 hours gives 2,
                        // and anything under a day gives 0.
                        var daysRemaining = (int)(subscription.TrialEndUtc.Value - now).TotalDays;
                        
                        // Send warning
                        await SendTrialExpirationWarningAsync(subscription, daysRemaining);
                        result.WarnedCount++;
                        result.WarnedSubscriptionIds.Add(subscription.Id.ToString());

                        Console.WriteLine(
                            $"[TrialExpiration] Sent warning for subscription {subscription.SubscriptionNumber} ({daysRemaining} days remaining)");
                    }
                }
                catch (Exception ex)
                {
                    // Warning failures raise FailedCount but add nothing to FailedSubscriptionIds,
                    // so the count can exceed the list length.
                    result.FailedCount++;
                    Console.WriteLine(
                        $"[TrialExpiration] Error warning trial {subscription.SubscriptionNumber}: {ex.Message}");
                }
            }

            result.CompletedAtUtc = DateTime.UtcNow;
            return result;
        }
        catch (Exception ex)
        {
            // An error outside the per-subscription handlers, such as a failed repository fetch,
            // sets the completion time and is rethrown. The caller then gets the exception instead
            // of the partial result.
            Console.WriteLine($"[TrialExpiration] Fatal error: {ex.Message}");
            result.CompletedAtUtc = DateTime.UtcNow;
            throw;
        }
    }

    /// <summary>
    /// Handle expiration of a trial subscription
    /// </summary>
    private async Task ExpireTrialSubscriptionAsync(Subscription subscription)
    {
        // If auto-renew is off, cancel the subscription
        if (!subscription.AutoRenew)
        {
            // Without auto-renew, the trial ends as Cancelled with a fixed reason and no next
            // period is set.
            subscription.Status = SubscriptionStatus.Cancelled;
            subscription.CancelledAtUtc = DateTime.UtcNow;
            subscription.CancellationReason = "Trial ended without auto-renew";
            subscription.UpdatedOnUtc = DateTime.UtcNow;

            await _subscriptionRepository.UpdateAsync(subscription);

            Console.WriteLine($"[TrialExpiration] Cancelled subscription after trial: {subscription.SubscriptionNumber}");
        }
        else
        {
            // Convert to paid subscription
            subscription.Status = SubscriptionStatus.Active;
            // The caller has already checked that TrialEndUtc has a value. The paid period starts
            // at the trial end, not when this job runs, so a late run does not shift the schedule:
            // a trial ending on the 10th becomes a monthly period to the 10th of the next month
            // even if processed on the 12th.
            subscription.CurrentPeriodStartUtc = subscription.TrialEndUtc!.Value;
            subscription.CurrentPeriodEndUtc = CalculateNextPeriodEnd(
                subscription.CurrentPeriodStartUtc,
                subscription.BillingPeriod,
                subscription.BillingInterval);
            subscription.NextBillingDateUtc = subscription.CurrentPeriodEndUtc;
            subscription.UpdatedOnUtc = DateTime.UtcNow;

            await _subscriptionRepository.UpdateAsync(subscription);

            Console.WriteLine(
                $"[TrialExpiration] Converted trial to active subscription: {subscription.SubscriptionNumber}");
        }
    }

    /// <summary>
    /// Send trial expiration warning (logs the warning only)
    /// </summary>
    private async Task SendTrialExpirationWarningAsync(Subscription subscription, int daysRemaining)
    {
        // Writes a console line only; nothing is sent, and the method completes without waiting on
        // anything.
        Console.WriteLine(
            $"[TrialExpiration] Would send email warning for {subscription.SubscriptionNumber} - {daysRemaining} days remaining");
        
        await Task.CompletedTask;
    }

    #endregion
}

/// <summary>
/// Exception for when a subscription is not found
/// </summary>
public class NotFoundException : Exception
{
    /// <summary>
    /// Carries only a message. Every method here that loads and then changes a subscription throws
    /// it when the repository returns null.
    /// </summary>
    public NotFoundException(string message) : base(message) { }
}
