/*
 * Handles moving a merchant's subscription to another tier. Each request loads the subscription,
 * checks its status, looks up the target tier's product and monthly price, works out a day-based
 * proration, and stores a Pending change request. Immediate requests are applied at once: the
 * subscription's product and recurring amounts are rewritten and the request is marked Applied.
 * Period-end requests carry the current period end date and are left for
 * ProcessPendingChangeRequestsAsync or ProcessScheduledChangesAsync to apply. Both processors
 * catch exceptions per request, mark that request Failed and move on to the next.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Data.Platform.Biz.Subscriptions;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Services.Platform.Accounts;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Products;

namespace TorroZo.Services.Platform.Biz.Subscriptions;

/// <summary>
/// Service for handling subscription tier upgrades and downgrades with proper proration
/// </summary>
public class SubscriptionUpgradeDowngradeService : IOEliteService
{
    /// <summary>
    /// Every lookup through this repository passes the owning merchant id together with the
    /// subscription id.
    /// </summary>
    private readonly SubscriptionRepository _subscriptionRepository;
    /// <summary>
    /// Within this class, a change request's Status moves from Pending to Applied, Cancelled or
    /// Failed.
    /// </summary>
    private readonly SubscriptionChangeRequestRepository _changeRequestRepository;
    /// <summary>
    /// Used here only to turn a tier into the product that NewProductId will point at.
    /// </summary>
    private readonly TorroZoSubscriptionBootstrapService _bootstrapService;

    public SubscriptionUpgradeDowngradeService(
        SubscriptionRepository subscriptionRepository,
        SubscriptionChangeRequestRepository changeRequestRepository,
        TorroZoSubscriptionBootstrapService bootstrapService,
        SubscriptionService subscriptionService)
    {
        _subscriptionRepository = subscriptionRepository;
        _changeRequestRepository = changeRequestRepository;
        _bootstrapService = bootstrapService;
    }

    /// <summary>
    /// Request an upgrade to a higher tier. Usually immediate with proration charge.
    /// </summary>
    public async Task<SubscriptionChangeRequest> RequestUpgradeAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        MerchantTier newTier,
        UpgradeDowngradeTimingOption timing = UpgradeDowngradeTimingOption.Immediate)
    {
        // If this returns null, the request stops before any product lookup or stored record.
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        // Validate upgrade is legitimate
        ValidateUpgrade(subscription, newTier);

        // Get the target subscription product
        var targetProduct = await _bootstrapService.GetSubscriptionProductForTierAsync(newTier);
        // A tier with no product throws before anything is written, so a missing product never
        // leaves a half-made change request.
        if (targetProduct == null)
            throw new NotFoundException($"Subscription product for tier {newTier} not found");

        // Calculate proration
        var newRecurringAmount = MerchantTierConfig.GetTierConfig(newTier).MonthlyPriceExclVat;
        // The proration is worked out and stored for both timings, but RequiresProration is true
        // only for immediate upgrades. Example: a 30-day period with 10 days left, moving from
        // 30.00 to 60.00, gives (2.00 - 1.00) × 10 = 10.00 to charge.
        var prorationCalc = CalculateProration(subscription, newRecurringAmount, isUpgrade: true);

        // Create change request
        var changeRequest = new SubscriptionChangeRequest
        {
            Id = DbObjectId.NewId(),
            SubscriptionId = subscriptionId,
            OwnerMerchantId = merchantId,
            ChangeType = SubscriptionChangeType.Upgrade,
            CurrentProductId = subscription.ProductId,
            CurrentRecurringAmount = subscription.RecurringAmount,
            NewProductId = targetProduct.Id,
            NewRecurringAmount = newRecurringAmount,
            ProrationAmount = prorationCalc.ProratedAmount,
            EffectiveDate = timing == UpgradeDowngradeTimingOption.Immediate 
                ? SubscriptionChangeEffectiveDate.Immediate 
                : SubscriptionChangeEffectiveDate.EndOfCurrentPeriod,
            ScheduledEffectiveDateUtc = timing != UpgradeDowngradeTimingOption.Immediate 
                ? subscription.CurrentPeriodEndUtc 
                : null,
            RequestedOnUtc = DateTime.UtcNow,
            Status = SubscriptionChangeStatus.Pending,
            RequiresProration = timing == UpgradeDowngradeTimingOption.Immediate,
            ProrationDirection = ProrationDirection.Charge,
            ProrationCalculationDetails = $"{prorationCalc.DaysRemaining} days remaining at £{prorationCalc.ProratedAmount:N2}"
        };

        // The request is saved as Pending before anything is applied, so an immediate upgrade that
        // throws later still leaves a stored Pending record behind.
        var created = await _changeRequestRepository.CreateAsync(changeRequest);
        if (created == null)
            throw new Exception("Failed to create change request");

        // If not immediate, the background job will apply it
        // Otherwise, apply it now
        if (timing == UpgradeDowngradeTimingOption.Immediate)
        {
            // The stored record is passed on, and ApplyUpgradeAsync reloads the subscription
            // itself. If it throws, the exception reaches the caller and the stored request stays
            // Pending.
            await ApplyUpgradeAsync(created);
        }

        // For immediate timing, the apply step has already set this object's Status to Applied and
        // stamped CompletedOnUtc.
        return created;
    }

    /// <summary>
    /// Request a downgrade to a lower tier
    /// </summary>
    public async Task<SubscriptionChangeRequest> RequestDowngradeAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        MerchantTier newTier,
        UpgradeDowngradeTimingOption timing = UpgradeDowngradeTimingOption.EndOfPeriod)
    {
        // Uses the same merchant-scoped lookup as upgrades, and a null result throws before
        // validation.
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        if (subscription == null)
            throw new NotFoundException($"Subscription {subscriptionId} not found");

        // Validate downgrade is legitimate
        ValidateDowngrade(subscription, newTier);

        // Get the target subscription product
        var targetProduct = await _bootstrapService.GetSubscriptionProductForTierAsync(newTier);
        if (targetProduct == null)
            throw new NotFoundException($"Subscription product for tier {newTier} not found");

        // Calculate proration
        var newRecurringAmount = MerchantTierConfig.GetTierConfig(newTier).MonthlyPriceExclVat;
        // The subtraction is reversed, so a cheaper target tier gives a positive credit. Example:
        // going from 60.00 to 30.00 in a 30-day period with 10 days left gives (2.00 - 1.00) × 10
        // = 10.00. The amount is only stored when timing is immediate.
        var prorationCalc = CalculateProration(subscription, newRecurringAmount, isUpgrade: false);

        // Create change request
        var changeRequest = new SubscriptionChangeRequest
        {
            Id = DbObjectId.NewId(),
            SubscriptionId = subscriptionId,
            OwnerMerchantId = merchantId,
            ChangeType = SubscriptionChangeType.Downgrade,
            CurrentProductId = subscription.ProductId,
            CurrentRecurringAmount = subscription.RecurringAmount,
            NewProductId = targetProduct.Id,
            NewRecurringAmount = newRecurringAmount,
            ProrationAmount = timing == UpgradeDowngradeTimingOption.Immediate 
                ? prorationCalc.ProratedAmount 
                : null,
            EffectiveDate = timing == UpgradeDowngradeTimingOption.Immediate 
                ? SubscriptionChangeEffectiveDate.Immediate 
                : SubscriptionChangeEffectiveDate.EndOfCurrentPeriod,
            ScheduledEffectiveDateUtc = timing != UpgradeDowngradeTimingOption.Immediate 
                ? subscription.CurrentPeriodEndUtc 
                : null,
            RequestedOnUtc = DateTime.UtcNow,
            Status = SubscriptionChangeStatus.Pending,
            RequiresProration = timing == UpgradeDowngradeTimingOption.Immediate,
            ProrationDirection = timing == UpgradeDowngradeTimingOption.Immediate 
                ? ProrationDirection.Credit 
                : ProrationDirection.None,
            ProrationCalculationDetails = timing == UpgradeDowngradeTimingOption.Immediate
                ? $"{prorationCalc.DaysRemaining} days remaining, credit £{prorationCalc.ProratedAmount:N2}"
                : "No proration - change at period end"
        };

        // Downgrades default to end of period. Unless the caller asks for Immediate timing, this
        // only stores a Pending record dated at the current period end.
        var created = await _changeRequestRepository.CreateAsync(changeRequest);
        if (created == null)
            throw new Exception("Failed to create change request");

        // An immediate downgrade is applied straight away. Any exception reaches the caller and
        // leaves the stored request Pending.
        if (timing == UpgradeDowngradeTimingOption.Immediate)
        {
            await ApplyDowngradeAsync(created);
        }

        return created;
    }

    /// <summary>
    /// Cancel a pending change request
    /// </summary>
    public async Task<SubscriptionChangeRequest> CancelChangeRequestAsync(
        DbObjectId changeRequestId,
        DbObjectId merchantId)
    {
        // Looked up by request id and merchant id. A missing record is reported as not found, not
        // as a status error.
        var changeRequest = await _changeRequestRepository.GetByIdAsync(changeRequestId, merchantId);
        if (changeRequest == null)
            throw new NotFoundException($"Change request {changeRequestId} not found");

        // Applied, Cancelled and Failed requests are rejected. ProcessScheduledChangesAsync skips
        // any request that is no longer Pending, so setting Cancelled here keeps it out of that
        // pass.
        if (changeRequest.Status != SubscriptionChangeStatus.Pending)
            throw new InvalidOperationException("Can only cancel pending change requests");

        changeRequest.Status = SubscriptionChangeStatus.Cancelled;
        var updated = await _changeRequestRepository.UpdateAsync(changeRequest);
        // A null from the repository becomes an exception, so callers get either a non-null
        // request or an error.
        return updated ?? throw new Exception("Failed to cancel change request");
    }

    /// <summary>
    /// Process pending change requests that are due for application
    /// </summary>
    public async Task<int> ProcessPendingChangeRequestsAsync()
    {
        // The time is read once, so every request in this run is checked for being due against the
        // same instant.
        var now = DateTime.UtcNow;
        var dueRequests = await _changeRequestRepository.GetPendingChangeRequestsDueAsync(now);
        var processedCount = 0;

        // Requests are applied one at a time, in the order the repository returns them.
        foreach (var request in dueRequests)
        {
            try
            {
                // A ChangeType that is neither Upgrade nor Downgrade matches neither branch. It is
                // still counted, and its Status is left unchanged.
                if (request.ChangeType == SubscriptionChangeType.Upgrade)
                {
                    await ApplyUpgradeAsync(request);
                }
                else if (request.ChangeType == SubscriptionChangeType.Downgrade)
                {
                    await ApplyDowngradeAsync(request);
                }

                // Reached only when the apply step did not throw.
                processedCount++;
            }
            catch (Exception)
            {
                // Continue processing other requests
                // Mark the request as failed
                request.Status = SubscriptionChangeStatus.Failed;
                // This save is inside the catch. If it throws too, the exception leaves the method
                // and the remaining requests in this run are not processed.
                await _changeRequestRepository.UpdateAsync(request);
            }
        }

        return processedCount;
    }

    /// <summary>
    /// Apply an upgrade - update subscription product
    /// </summary>
    private async Task ApplyUpgradeAsync(SubscriptionChangeRequest changeRequest)
    {
        // Reloads the subscription from the change request's own ids. This lets the immediate path
        // and ProcessPendingChangeRequestsAsync, which only holds change requests, share one
        // method.
        var subscription = await _subscriptionRepository.GetByIdAsync(
            changeRequest.SubscriptionId, 
            changeRequest.OwnerMerchantId);
        
        if (subscription == null)
            throw new NotFoundException($"Subscription {changeRequest.SubscriptionId} not found");

        // Update subscription to new product
        subscription.ProductId = changeRequest.NewProductId;
        // The regular and current recurring amounts are both set to the new tier price, so any
        // earlier difference between them is overwritten.
        subscription.RegularRecurringAmount = changeRequest.NewRecurringAmount;
        subscription.RecurringAmount = changeRequest.NewRecurringAmount;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        // The subscription is saved before the request is marked Applied. If the second save
        // fails, the subscription already has the new tier while the stored request still reads
        // Pending.
        await _subscriptionRepository.UpdateAsync(subscription);

        // Mark change request as applied
        changeRequest.Status = SubscriptionChangeStatus.Applied;
        changeRequest.CompletedOnUtc = DateTime.UtcNow;
        await _changeRequestRepository.UpdateAsync(changeRequest);
    }

    /// <summary>
    /// Apply a downgrade - update subscription product
    /// </summary>
    private async Task ApplyDowngradeAsync(SubscriptionChangeRequest changeRequest)
    {
        // Does the same steps as ApplyUpgradeAsync, so any change to how a tier change is applied
        // has to be made in both.
        var subscription = await _subscriptionRepository.GetByIdAsync(
            changeRequest.SubscriptionId, 
            changeRequest.OwnerMerchantId);
        
        if (subscription == null)
            throw new NotFoundException($"Subscription {changeRequest.SubscriptionId} not found");

        // Update subscription to new product
        subscription.ProductId = changeRequest.NewProductId;
        subscription.RegularRecurringAmount = changeRequest.NewRecurringAmount;
        // As in the upgrade path, the current amount and the regular amount are both replaced.
        subscription.RecurringAmount = changeRequest.NewRecurringAmount;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        await _subscriptionRepository.UpdateAsync(subscription);

        // Mark change request as applied
        changeRequest.Status = SubscriptionChangeStatus.Applied;
        changeRequest.CompletedOnUtc = DateTime.UtcNow;
        await _changeRequestRepository.UpdateAsync(changeRequest);
    }

    /// <summary>
    /// Calculate proration for tier change
    /// </summary>
    private ProrationCalculation CalculateProration(
        Subscription subscription,
        decimal newRecurringAmount,
        bool isUpgrade)
    {
        // The current time is read here, so the result depends on when the request is made.
        // Example: a 30-day period ending in 7.5 days gives daysRemaining 7.5 and daysUsed 22.5.
        var now = DateTime.UtcNow;
        var periodDays = (subscription.CurrentPeriodEndUtc - subscription.CurrentPeriodStartUtc).TotalDays;
        var daysRemaining = (subscription.CurrentPeriodEndUtc - now).TotalDays;
        var daysUsed = periodDays - daysRemaining;

        // A period that has ended, or ends at this instant, gives no proration. DaysUsed is the
        // period length truncated, so a 30.5-day period reports 30.
        if (daysRemaining <= 0)
        {
            return new ProrationCalculation
            {
                DaysRemaining = 0,
                DaysUsed = (int)periodDays,
                ProratedAmount = 0m
            };
        }

        decimal proratedAmount;
        if (isUpgrade)
        {
            // When upgrading: charge the difference between new and old daily rate for the remaining time
            var oldDailyRate = subscription.RecurringAmount / (decimal)periodDays;
            var newDailyRate = newRecurringAmount / (decimal)periodDays;
            // Both prices are divided by the same period length, so this equals (new - old) ×
            // daysRemaining / periodDays. Fractional days count toward the amount.
            proratedAmount = (newDailyRate - oldDailyRate) * (decimal)daysRemaining;
        }
        else
        {
            // When downgrading: calculate credit as difference
            var oldDailyRate = subscription.RecurringAmount / (decimal)periodDays;
            var newDailyRate = newRecurringAmount / (decimal)periodDays;
            // Same formula with the operands swapped, so a target tier cheaper than the current
            // RecurringAmount gives a positive credit.
            proratedAmount = (oldDailyRate - newDailyRate) * (decimal)daysRemaining;
        }

        // DaysRemaining rounds up and DaysUsed rounds down, so 7.5 of 30 days left reports 8 and
        // 22. The amount is rounded to two decimals with Math.Round's default midpoint-to-even
        // rule.
        return new ProrationCalculation
        {
            DaysRemaining = (int)Math.Ceiling(daysRemaining),
            DaysUsed = (int)Math.Floor(daysUsed),
            ProratedAmount = Math.Round(proratedAmount, 2)
        };
    }

    /// <summary>
    /// Validate that an upgrade request is legitimate
    /// </summary>
    private void ValidateUpgrade(Subscription subscription, MerchantTier newTier)
    {
        // Active and Trial are the only accepted statuses. Any other status throws before the
        // product lookup or any stored record.
        if (subscription.Status != SubscriptionStatus.Active && subscription.Status != SubscriptionStatus.Trial)
            throw new InvalidOperationException("Can only upgrade active or trial subscriptions");
    }

    /// <summary>
    /// Validate that a downgrade request is legitimate
    /// </summary>
    private void ValidateDowngrade(Subscription subscription, MerchantTier newTier)
    {
        // Same status rule as for upgrades, with its own message.
        if (subscription.Status != SubscriptionStatus.Active && subscription.Status != SubscriptionStatus.Trial)
            throw new InvalidOperationException("Can only downgrade active or trial subscriptions");
    }

    /// <summary>
    /// Process scheduled subscription changes
    /// </summary>
    public async Task<ScheduledChangeResult> ProcessScheduledChangesAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        // StartedAtUtc is set before any work, so the result records when the run began even if it
        // ends early.
        var result = new ScheduledChangeResult { StartedAtUtc = DateTime.UtcNow };

        try
        {
            // Get all pending changes
            var pendingChanges = await _changeRequestRepository.GetPendingChangesAsync();
            
            // Cancellation is checked before each request. The run stops between requests and
            // returns the partial result with CompletedAtUtc set, instead of throwing.
            foreach (var changeRequest in pendingChanges)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // Requests in the fetched list that are no longer Pending are skipped. They are
                // counted as neither applied nor failed.
                try
                {
                    // Only apply changes that are still pending
                    if (changeRequest.Status == SubscriptionChangeStatus.Pending)
                    {
                        // Apply the change
                        await ApplyScheduledChangeAsync(changeRequest);
                        
                        // Counts and details are only added after ApplyScheduledChangeAsync
                        // returns, so a request that threw never appears in AppliedChanges.
                        result.AppliedCount++;
                        result.AppliedChanges.Add(new AppliedChangeInfo
                        {
                            ChangeRequestId = changeRequest.Id.ToString(),
                            SubscriptionId = changeRequest.SubscriptionId.ToString(),
                            ChangeType = changeRequest.ChangeType.ToString(),
                        });

                        Console.WriteLine($"[ScheduledChange] Applied {changeRequest.ChangeType} for subscription {changeRequest.SubscriptionId}");
                    }
                }
                catch (Exception ex)
                {
                    // The failure goes into the result and is also saved on the request. Its
                    // Status then no longer passes the Pending check above.
                    result.FailedCount++;
                    result.FailedChangeIds.Add(changeRequest.Id.ToString());

                    Console.WriteLine($"[ScheduledChange] Error applying change {changeRequest.Id}: {ex.Message}");
                    
                    // Mark as failed
                    changeRequest.Status = SubscriptionChangeStatus.Failed;
                    changeRequest.UpdatedOnUtc = DateTime.UtcNow;
                    // If this save throws, the outer catch logs it, stamps CompletedAtUtc and
                    // rethrows. That ends the run, and the caller never receives the partial
                    // result.
                    await _changeRequestRepository.UpdateAsync(changeRequest);
                }
            }

            result.CompletedAtUtc = DateTime.UtcNow;
            return result;
        }
        catch (Exception ex)
        {
            // Also catches a failure to fetch the pending list, which happens before any request
            // is handled.
            Console.WriteLine($"[ScheduledChange] Fatal error: {ex.Message}");
            result.CompletedAtUtc = DateTime.UtcNow;
            throw;
        }
    }

    /// <summary>
    /// Apply a scheduled change by updating the subscription
    /// </summary>
    private async Task ApplyScheduledChangeAsync(SubscriptionChangeRequest changeRequest)
    {
        // A missing subscription throws InvalidOperationException here, where the immediate paths
        // use NotFoundException. The caller's catch treats both the same and marks the request
        // Failed.
        var subscription = await _subscriptionRepository.GetByIdAsync(
            changeRequest.SubscriptionId,
            changeRequest.OwnerMerchantId);

        if (subscription == null)
            throw new InvalidOperationException($"Subscription {changeRequest.SubscriptionId} not found");

        // Only Upgrade and Downgrade are handled. Any other ChangeType throws, and
        // ProcessScheduledChangesAsync then marks the request Failed.
        switch (changeRequest.ChangeType)
        {
            case SubscriptionChangeType.Upgrade:
                await ApplyScheduledUpgradeAsync(subscription, changeRequest);
                break;

            case SubscriptionChangeType.Downgrade:
                await ApplyScheduledDowngradeAsync(subscription, changeRequest);
                break;

            default:
                throw new InvalidOperationException($"Change type {changeRequest.ChangeType} not supported by scheduled worker");
        }

        // Mark change request as applied
        changeRequest.Status = SubscriptionChangeStatus.Applied;
        // Unlike the immediate apply methods, this path also stamps AppliedAtUtc and UpdatedOnUtc.
        // Each stamp reads the clock separately.
        changeRequest.CompletedOnUtc = DateTime.UtcNow;
        changeRequest.AppliedAtUtc = DateTime.UtcNow;
        changeRequest.UpdatedOnUtc = DateTime.UtcNow;
        await _changeRequestRepository.UpdateAsync(changeRequest);
    }

    /// <summary>
    /// Apply a scheduled tier upgrade
    /// </summary>
    private async Task ApplyScheduledUpgradeAsync(Subscription subscription, SubscriptionChangeRequest changeRequest)
    {
        // Update subscription recurring amount to new tier's amount
        subscription.RecurringAmount = changeRequest.NewRecurringAmount;
        // Only the amounts and UpdatedOnUtc change here. ProductId is left as it was, while
        // ApplyUpgradeAsync also sets it to NewProductId.
        subscription.RegularRecurringAmount = changeRequest.NewRecurringAmount;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        await _subscriptionRepository.UpdateAsync(subscription);

        Console.WriteLine($"[ScheduledChange] Applied upgrade to subscription {subscription.SubscriptionNumber}: " +
                          $"${changeRequest.OldRecurringAmount} → ${changeRequest.NewRecurringAmount}");
    }

    /// <summary>
    /// Apply a scheduled tier downgrade
    /// </summary>
    private async Task ApplyScheduledDowngradeAsync(Subscription subscription, SubscriptionChangeRequest changeRequest)
    {
        // Update subscription recurring amount to new tier's amount
        subscription.RecurringAmount = changeRequest.NewRecurringAmount;
        // Same amount-only update as the scheduled upgrade; ProductId is not touched.
        subscription.RegularRecurringAmount = changeRequest.NewRecurringAmount;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        await _subscriptionRepository.UpdateAsync(subscription);

        Console.WriteLine($"[ScheduledChange] Applied downgrade to subscription {subscription.SubscriptionNumber}: " +
                          $"${changeRequest.OldRecurringAmount} → ${changeRequest.NewRecurringAmount}");
    }

    /// <summary>
    /// Apply a scheduled subscription cancellation
    /// </summary>
    private async Task ApplyScheduledCancellationAsync(Subscription subscription, SubscriptionChangeRequest changeRequest)
    {
        subscription.Status = SubscriptionStatus.Cancelled;
        subscription.CancelledAtUtc = DateTime.UtcNow;
        // Falls back to a fixed reason when the change request has no Reason of its own.
        subscription.CancellationReason = changeRequest.Reason ?? "Scheduled cancellation";
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        await _subscriptionRepository.UpdateAsync(subscription);

        Console.WriteLine($"[ScheduledChange] Applied cancellation to subscription {subscription.SubscriptionNumber}");
    }
}

/// <summary>
/// Result of processing scheduled changes
/// </summary>
public class ScheduledChangeResult
{
    /// <summary>
    /// ProcessScheduledChangesAsync sets CompletedAtUtc on both its normal return and its rethrow
    /// path.
    /// </summary>
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    /// <summary>
    /// Each count is increased together with its matching list, so AppliedCount equals
    /// AppliedChanges.Count and FailedCount equals FailedChangeIds.Count.
    /// </summary>
    public int AppliedCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// Starts as empty lists, so callers can read them even when nothing was processed.
    /// </summary>
    public List<AppliedChangeInfo> AppliedChanges { get; set; } = new();
    public List<string> FailedChangeIds { get; set; } = new();
}

/// <summary>
/// Information about an applied change
/// </summary>
public class AppliedChangeInfo
{
    /// <summary>
    /// Values are filled from ToString on the change request's ids and enum, so they default to
    /// empty only if never set.
    /// </summary>
    public string ChangeRequestId { get; set; } = string.Empty;
    public string SubscriptionId { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
}

/// <summary>
/// Helper class for proration calculations
/// </summary>
public class ProrationCalculation
{
    /// <summary>
    /// Number of days remaining in the current billing period
    /// </summary>
    public int DaysRemaining { get; set; }
    
    /// <summary>
    /// Number of days used in the current billing period
    /// </summary>
    public int DaysUsed { get; set; }
    
    /// <summary>
    /// The prorated amount to charge or credit
    /// </summary>
    public decimal ProratedAmount { get; set; }
}
