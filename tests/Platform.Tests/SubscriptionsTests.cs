/*
 * Drives the subscription, billing, bootstrap and tier-change services against an in-process host,
 * one merchant per test, and checks results by reading stored subscriptions back. When a test
 * needs a status or field value the service API would not set, StoreAsync writes the subscription
 * straight through the repository. A declining gateway replaces the default one when failure paths
 * must run every time. Otherwise the default gateway, whose transaction ids start with mock_txn_,
 * can approve or decline a charge, so some assertions branch on the recorded outcome.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Payments;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Biz.Subscriptions;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using TorroZo.Services.Platform.Accounts;
using TorroZo.Services.Platform.Biz.Subscriptions;

namespace Platform.Tests;

public class SubscriptionsTests
{
    /// <summary>
    /// Each call builds a separate host, so tests share no stored data. The gateway is registered
    /// as a singleton only when one is passed. A merchant is saved first so that its generated Id
    /// can scope every later service call. The provider is returned so tests can reach repositories
    /// and other services directly.
    /// </summary>
    private static async Task<(IServiceProvider Services, SubscriptionService Subscriptions, DbObjectId MerchantId)> StartAsync(
        IPaymentGateway? gateway = null)
    {
        var services = PlatformTestHost.Start(s => { if (gateway != null) s.AddSingleton(gateway); });
        var merchant = new Merchant { Name = "Shop" };
        await services.GetRequiredService<MerchantRepository>().SaveAsync(merchant);
        return (services, services.GetRequiredService<SubscriptionService>(), merchant.Id);
    }

    /// <summary>A card processor that declines every charge, so that the failure paths run each time.</summary>
    private sealed class DecliningGateway : IPaymentGateway
    {
        /// <summary>
        /// Counting charges gives each declined result its own transaction id: the first charge is
        /// declined_1 and the next is declined_2.
        /// </summary>
        private int _charges;

        public Task<PaymentResult> ProcessPaymentAsync(PaymentRequest request)
            => Task.FromResult(new PaymentResult { IsSuccess = false, Status = PaymentStatus.Failed, TransactionId = $"declined_{++_charges}" });

        /// <summary>
        /// Refunds and status lookups throw, so any test using this gateway can only go through
        /// charges.
        /// </summary>
        public Task<PaymentResult> RefundPaymentAsync(string transactionId, decimal amount, string? reason = null) => throw new NotSupportedException();

        public Task<PaymentStatus> GetPaymentStatusAsync(string transactionId) => throw new NotSupportedException();
    }

    /// <summary>A stored subscription changed as the test needs (as a merchant's settings would set it).</summary>
    private static async Task<Subscription> StoreAsync(IServiceProvider services, Subscription subscription, Action<Subscription> change)
    {
        // The subscription is changed in memory and then saved through the repository, bypassing
        // the service's status rules. The value returned is the stored copy.
        change(subscription);
        return (await services.GetRequiredService<SubscriptionRepository>().UpdateAsync(subscription))!;
    }

    [Fact]
    public async Task A_subscription_goes_through_its_lifecycle()
    {
        var (services, subscriptions, merchantId) = await StartAsync();
        var customerId = DbObjectId.NewId();
        // The start is a day in the past, so the trial ends six days from now.
        var start = DateTime.UtcNow.AddDays(-1);

        var trial = await subscriptions.CreateSubscriptionAsync(DbObjectId.NewId(), customerId, merchantId, DbObjectId.NewId(),
            BillingCyclePeriod.Monthly, start, start.AddDays(7));
        Assert.StartsWith("SUB", trial.SubscriptionNumber);
        // Passing a trial end makes the status Trial and puts the first billing at that trial end.
        // TrialPeriodDays is the 7-day gap between start and trial end.
        Assert.Equal((SubscriptionStatus.Trial, start.AddDays(7), 7), (trial.Status, trial.NextBillingDateUtc!.Value, trial.TrialPeriodDays!.Value));
        // Extending by 3 days moves the trial end from start+7 to start+10.
        Assert.Equal(start.AddDays(10), (await subscriptions.ExtendTrialAsync(trial.Id, merchantId, 3)).TrialEndUtc);
        Assert.Equal(SubscriptionStatus.Active, (await subscriptions.ActivateSubscriptionAsync(trial.Id, merchantId)).Status);
        Assert.Equal(SubscriptionStatus.Paused, (await subscriptions.PauseSubscriptionAsync(trial.Id, merchantId, reason: "holiday")).Status);
        Assert.Null((await subscriptions.ResumeSubscriptionAsync(trial.Id, merchantId)).PauseReason);
        // AtEndOfPeriod keeps the subscription running until then. The status becomes
        // PendingCancellation, auto-renew is switched off and the cancellation is scheduled at the
        // current period end.
        var pending = await subscriptions.CancelSubscriptionAsync(trial.Id, merchantId, SubscriptionCancellationType.AtEndOfPeriod, "too dear");
        Assert.Equal((SubscriptionStatus.PendingCancellation, false, pending.CurrentPeriodEndUtc),
            (pending.Status, pending.AutoRenew, pending.ScheduledCancellationDateUtc!.Value));
        var reactivated = await subscriptions.ReactivateSubscriptionAsync(trial.Id, merchantId);
        // Reactivating restores Active and AutoRenew and keeps the next billing date the pending
        // subscription already had.
        Assert.Equal((SubscriptionStatus.Active, true, pending.NextBillingDateUtc), (reactivated.Status, reactivated.AutoRenew, reactivated.NextBillingDateUtc));
        // The non-null argument is the value that ends up in the asserted field.
        Assert.Equal("tok_1", (await subscriptions.UpdatePaymentMethodAsync(trial.Id, merchantId, null, "tok_1")).PaymentMethodToken);
        Assert.Equal("VIP", (await subscriptions.UpdateSubscriptionAsync(trial.Id, merchantId, null, "VIP")).Notes);
        var pastDue = await subscriptions.MarkAsPastDueAsync(trial.Id, merchantId, "declined");
        // Marking past due sets PastDue and counts one failed payment attempt.
        Assert.Equal((SubscriptionStatus.PastDue, 1), (pastDue.Status, pastDue.FailedPaymentAttempts));
        var periodEnd = pastDue.CurrentPeriodEndUtc;
        var advanced = await subscriptions.AdvanceToNextPeriodAsync(pastDue);
        // Advancing starts the new period at the old period end. The next billing moves one month
        // later for the Monthly cycle, and one completed cycle is counted, even though the
        // subscription is PastDue.
        Assert.Equal((periodEnd, periodEnd.AddMonths(1), 1), (advanced.CurrentPeriodStartUtc, advanced.NextBillingDateUtc!.Value, advanced.TotalBillingCyclesCompleted));

        // The order overload takes its trial from the price's Trial purpose. The expected result
        // below is a 14-day trial from start, with the recurring amount and currency copied from
        // the price.
        var ordered = await subscriptions.CreateSubscriptionFromOrderAsync(DbObjectId.NewId(), customerId, DbObjectId.NewId(), merchantId,
            new Product(), new Price { UnitPrice = 12.5m, Currency = new Currency { ThreeLetterCode = "EUR" }, PricePurpose = PricePurpose.Trial }, start);
        Assert.Equal((SubscriptionStatus.Trial, start.AddDays(14), 12.5m, "EUR"), (ordered.Status, ordered.TrialEndUtc!.Value, ordered.RecurringAmount, ordered.CurrencyCode));
        var cancelled = await subscriptions.CancelSubscriptionAsync(ordered.Id, merchantId, SubscriptionCancellationType.Immediate);
        // Immediate cancellation goes straight to Cancelled and clears the next billing date.
        Assert.Equal((SubscriptionStatus.Cancelled, null), (cancelled.Status, cancelled.NextBillingDateUtc));

        // Both subscriptions share customerId, so the customer lookup finds 2.
        Assert.Equal(2, (await subscriptions.GetByCustomerIdAsync(customerId, merchantId)).Count);
        var (page, total) = await subscriptions.QuerySubscriptionsAsync(merchantId, status: SubscriptionStatus.Cancelled);
        Assert.Equal((ordered.Id, 1L), (page.Single().Id, total));
        var statistics = await subscriptions.GetStatisticsAsync(merchantId);
        // The merchant has 2 subscriptions: the first is PastDue and the order-created one is
        // Cancelled, giving one of each.
        Assert.Equal((2, 1, 1), (statistics.TotalCount, statistics.CountByStatus[SubscriptionStatus.PastDue], statistics.CountByStatus[SubscriptionStatus.Cancelled]));
        // This lookup takes no merchant id, but the host holds only this test's data, so the first
        // subscription is the only PastDue one.
        Assert.Equal(trial.Id, (await subscriptions.GetSubscriptionsByStatusAsync(SubscriptionStatus.PastDue)).Single().Id);
        // A merchant id that does not own the subscription gives null here instead of an
        // exception.
        Assert.Null(await subscriptions.GetByIdAsync(trial.Id, DbObjectId.NewId()));
    }

    [Fact]
    public async Task Lifecycle_changes_are_refused_from_the_wrong_status()
    {
        var (_, subscriptions, merchantId) = await StartAsync();
        // With no trial end the subscription starts Active rather than Trial.
        var active = await subscriptions.CreateSubscriptionAsync(DbObjectId.NewId(), DbObjectId.NewId(), merchantId, DbObjectId.NewId(),
            BillingCyclePeriod.Weekly, DateTime.UtcNow);

        // Activate, resume, extend-trial and reactivate all refuse an Active subscription. The
        // lifecycle test shows them succeeding from Trial, Paused and PendingCancellation.
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.ActivateSubscriptionAsync(active.Id, merchantId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.ResumeSubscriptionAsync(active.Id, merchantId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.ExtendTrialAsync(active.Id, merchantId, 3));
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.ReactivateSubscriptionAsync(active.Id, merchantId));
        // A Scheduled cancellation with no date is an argument error, not a state error.
        await Assert.ThrowsAsync<ArgumentException>(() => subscriptions.CancelSubscriptionAsync(active.Id, merchantId, SubscriptionCancellationType.Scheduled));
        // Unlike GetByIdAsync, the lifecycle methods throw NotFoundException for a merchant id
        // that does not own the subscription.
        await Assert.ThrowsAsync<NotFoundException>(() => subscriptions.PauseSubscriptionAsync(active.Id, DbObjectId.NewId()));
        await subscriptions.CancelSubscriptionAsync(active.Id, merchantId, SubscriptionCancellationType.Immediate);
        // Once a subscription is Cancelled, cancelling or pausing it again is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.CancelSubscriptionAsync(active.Id, merchantId, SubscriptionCancellationType.Immediate));
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.PauseSubscriptionAsync(active.Id, merchantId));
    }

    [Fact]
    public async Task Ended_trials_are_converted_or_cancelled_and_running_ones_warned()
    {
        var (services, subscriptions, merchantId) = await StartAsync();
        // Creates a Monthly trial that ends the given number of days after start.
        Task<Subscription> Trial(DateTime start, int days) => subscriptions.CreateSubscriptionAsync(DbObjectId.NewId(), DbObjectId.NewId(),
            merchantId, DbObjectId.NewId(), BillingCyclePeriod.Monthly, start, start.AddDays(days));
        // renewing and lapsing both began 10 days ago with 7-day trials, so their trials ended 3
        // days ago; lapsing also has auto-renew turned off. running ends in 2 days, inside the
        // 3-day warning window. The 20-day trial is outside that window and is neither expired nor
        // warned.
        var renewing = await Trial(DateTime.UtcNow.AddDays(-10), 7);
        var lapsing = await StoreAsync(services, await Trial(DateTime.UtcNow.AddDays(-10), 7), s => s.AutoRenew = false);
        var running = await Trial(DateTime.UtcNow, 2);
        await Trial(DateTime.UtcNow, 20);

        var result = await subscriptions.ProcessExpiringTrialsAsync(warningDays: 3);

        // Two trials have ended (renewing and lapsing), one is warned (running) and none fail.
        Assert.Equal((2, 1, 0), (result.ExpiredCount, result.WarnedCount, result.FailedCount));
        Assert.Equal(running.Id.ToString(), result.WarnedSubscriptionIds.Single());
        var converted = (await subscriptions.GetByIdAsync(renewing.Id, merchantId))!;
        // A converted trial becomes Active, starts its period at the trial end and next bills one
        // month after that.
        Assert.Equal((SubscriptionStatus.Active, renewing.TrialEndUtc!.Value, renewing.TrialEndUtc.Value.AddMonths(1)),
            (converted.Status, converted.CurrentPeriodStartUtc, converted.NextBillingDateUtc!.Value));
        // Without auto-renew, an ended trial is cancelled instead of converted.
        Assert.Equal(SubscriptionStatus.Cancelled, (await subscriptions.GetByIdAsync(lapsing.Id, merchantId))!.Status);
        // A second pass finds no ended trials because both were already converted or cancelled.
        Assert.Equal(0, (await subscriptions.ProcessExpiringTrialsAsync(warningDays: 0)).ExpiredCount);
    }

    [Fact]
    public async Task A_billing_run_bills_each_due_period_once_queues_its_invoice_and_charges_through_the_gateway()
    {
        var (services, subscriptions, merchantId) = await StartAsync();
        var billing = services.GetRequiredService<SubscriptionBillingService>();
        // The start a month and a day ago puts the first billing date, one month after start, at
        // yesterday, so the run finds this subscription due.
        var created = await subscriptions.CreateSubscriptionAsync(DbObjectId.NewId(), DbObjectId.NewId(), merchantId, DbObjectId.NewId(),
            BillingCyclePeriod.Monthly, DateTime.UtcNow.AddMonths(-1).AddDays(-1));
        var due = await StoreAsync(services, created, s =>
        {
            (s.RegularRecurringAmount, s.RecurringAmount) = (50m, 50m);
            // The offer takes 20% off for one billing cycle.
            s.AppliedOffers = [new SubscriptionAppliedOffer { OfferName = "Launch", IsPercentage = true, DiscountPercentage = 20, DurationBillingCycles = 1 }];
        });
        var periodEnd = due.CurrentPeriodEndUtc;

        var run = await billing.ProcessDueBillingsAsync();

        // Exactly one subscription is due. SuccessCount is 1 whether the charge is approved or
        // declined, since the branch below accepts both outcomes.
        Assert.Equal((1, 1, 0), (run.TotalSubscriptions, run.SuccessCount, run.FailureCount));
        var (records, total) = await billing.GetBillingHistoryAsync(due.Id, merchantId, 1, 10);
        var record = Assert.Single(records);
        // Worked numbers: 20% of the regular 50 is 10, so 40 is billed. The record keeps the name
        // of the offer that was applied.
        Assert.Equal((1L, 50m, 10m, 40m, "Launch"), (total, record.RegularAmount, record.DiscountAmount, record.Amount, record.AppliedOffers!.Single().OfferName));
        Assert.StartsWith("mock_txn_", record.TransactionId);
        // Each billing queues one invoice PDF job on the pdf.generate queue, and the record keeps
        // that job's JobId.
        var job = Assert.Single(((MemoryQueueProvider)services.GetRequiredService<IQueueProvider>()).Messages("pdf.generate"));
        Assert.Equal(record.InvoicePdfJobId, ((TorroZo.Common.Platform.Documents.PdfGenerationJob)job!).JobId);
        var after = (await subscriptions.GetByIdAsync(due.Id, merchantId))!;
        // If the default gateway approved the charge, the period advanced from the old end, 40 was
        // added to the billed total and the one-cycle offer shows one cycle consumed. If it
        // declined, the record is Failed, the subscription is PastDue and its period end is
        // unchanged.
        if (record.Status == BillingStatus.Paid)
            Assert.Equal((periodEnd, 40m, 1, 1), (after.CurrentPeriodStartUtc, after.TotalAmountBilled, after.TotalBillingCyclesCompleted, after.AppliedOffers!.Single().BillingCyclesConsumed));
        else
            Assert.Equal((BillingStatus.Failed, SubscriptionStatus.PastDue, periodEnd), (record.Status, after.Status, after.CurrentPeriodEndUtc));

        // Billing the same subscription again returns the existing record, so a period is billed
        // only once.
        Assert.Equal(record.Id, (await billing.ProcessSubscriptionBillingAsync(due)).Id);
        // The PDF-ready callback finds the record by subscription id text and job id, then stores
        // the file URL on it.
        await billing.HandleInvoicePdfReadyAsync(due.Id.ToString(), record.InvoicePdfJobId!, "https://files.test/inv.pdf");
        Assert.Equal("https://files.test/inv.pdf", (await billing.GetBillingHistoryAsync(due.Id, merchantId, 1, 10)).Records.Single().InvoicePdfUrl);
        // A subscription id that is not a valid id is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => billing.HandleInvoicePdfReadyAsync("nope", "j", "u"));
    }

    [Fact]
    public async Task A_failed_billing_is_retried_by_hand_and_reactivates_the_subscription_once_paid()
    {
        // The declining gateway makes every card charge fail.
        var (services, subscriptions, merchantId) = await StartAsync(new DecliningGateway());
        var billing = services.GetRequiredService<SubscriptionBillingService>();
        // Starting two months ago makes the subscription due for billing straight away.
        var subscription = await subscriptions.CreateSubscriptionAsync(DbObjectId.NewId(), DbObjectId.NewId(), merchantId, DbObjectId.NewId(),
            BillingCyclePeriod.Monthly, DateTime.UtcNow.AddMonths(-2));

        // Billing one subscription directly, outside a run, still records the gateway's declined
        // transaction and marks the subscription PastDue.
        var failed = await billing.ProcessSubscriptionBillingAsync(subscription);
        Assert.Equal((BillingStatus.Failed, "declined_1", SubscriptionStatus.PastDue),
            (failed.Status, failed.TransactionId, (await subscriptions.GetByIdAsync(subscription.Id, merchantId))!.Status));

        var stillFailed = await billing.RetryFailedBillingAsync(failed.Id, merchantId);
        // The retry charges the gateway again, so it gets declined_2 and AttemptCount 1. The next
        // retry is scheduled more than 23 hours ahead.
        Assert.Equal((BillingStatus.Failed, "declined_2", 1), (stillFailed.Status, stillFailed.TransactionId, stillFailed.AttemptCount));
        Assert.True(stillFailed.NextRetryDateUtc > DateTime.UtcNow.AddHours(23));
        // The declining gateway cannot approve a charge, yet the following retry is Paid.
        // Switching the stored subscription to Invoice billing therefore settles the record
        // without a successful card charge.
        await StoreAsync(services, (await subscriptions.GetByIdAsync(subscription.Id, merchantId))!, s => s.BillingType = SubscriptionBillingType.Invoice);
        var paid = await billing.RetryFailedBillingAsync(failed.Id, merchantId);
        var after = (await subscriptions.GetByIdAsync(subscription.Id, merchantId))!;
        // A paid retry reactivates the subscription and resets its failed payment attempts to 0.
        Assert.Equal((BillingStatus.Paid, "Invoice", SubscriptionStatus.Active, 0), (paid.Status, paid.PaymentMethodType, after.Status, after.FailedPaymentAttempts));
        // Retrying a record that is already paid throws, and any exception type is accepted here.
        await Assert.ThrowsAnyAsync<Exception>(() => billing.RetryFailedBillingAsync(failed.Id, merchantId));
    }

    [Fact]
    public async Task Dunning_retries_past_due_payments_after_their_backoff_and_suspends_after_the_last_attempt()
    {
        var (services, subscriptions, merchantId) = await StartAsync();
        // Creates an Active subscription, then forces it to PastDue with the given retry count and
        // last retry time.
        async Task<Subscription> PastDue(int retries, DateTime? lastRetry)
        {
            var s = await subscriptions.CreateSubscriptionAsync(DbObjectId.NewId(), DbObjectId.NewId(), merchantId, DbObjectId.NewId(),
                BillingCyclePeriod.Monthly, DateTime.UtcNow);
            return await StoreAsync(services, s, x => (x.Status, x.PaymentRetryCount, x.LastPaymentRetryUtc) = (SubscriptionStatus.PastDue, retries, lastRetry));
        }
        // fresh has had no retries, so it is due now. waiting had its first retry 30 hours ago and
        // has not yet reached the 48-hour wait before the second. exhausted has already used all 3
        // allowed retries.
        var fresh = await PastDue(0, null);
        var waiting = await PastDue(1, DateTime.UtcNow.AddHours(-30));
        var exhausted = await PastDue(3, DateTime.UtcNow.AddDays(-5));

        // At most 3 retries, and the list holds the hours to wait before attempts 1, 2 and 3.
        var result = await services.GetRequiredService<SubscriptionBillingService>().RetryFailedPaymentsAsync(3, [24, 48, 72]);

        // The two subscriptions not charged (waiting and exhausted) count as skipped. exhausted is
        // also reported as over the limit and is suspended.
        Assert.Equal((2, 1, exhausted.Id.ToString()), (result.SkippedCount, result.MaxRetriesExceededCount, result.MaxRetriesExceededIds.Single()));
        Assert.Equal(SubscriptionStatus.Suspended, (await subscriptions.GetByIdAsync(exhausted.Id, merchantId))!.Status);
        // Only fresh is charged, and the breakdown records it under attempt number 1.
        Assert.Equal((1, 1), (result.SuccessCount + result.FailedCount, result.RetryAttemptBreakdown[1]));
        var retried = (await subscriptions.GetByIdAsync(fresh.Id, merchantId))!;
        // If the default gateway approves, the subscription returns to Active with its retry count
        // reset to 0. If it declines, it stays PastDue with one retry counted.
        Assert.Equal(result.SuccessCount == 1 ? (SubscriptionStatus.Active, 0) : (SubscriptionStatus.PastDue, 1), (retried.Status, retried.PaymentRetryCount!.Value));
        // waiting was skipped, so its retry count stays at 1.
        Assert.Equal(1, (await subscriptions.GetByIdAsync(waiting.Id, merchantId))!.PaymentRetryCount);
    }

    [Fact]
    public async Task The_start_creates_one_subscription_product_per_paid_tier_once()
    {
        // Starting the web host runs the startup bootstrap. The bootstrap service is then resolved
        // from a scope created for it.
        var (app, _) = await PlatformTestHost.StartWebAsync(_ => { });
        await using var _app = app;
        using var scope = app.Services.CreateScope();
        var bootstrap = scope.ServiceProvider.GetRequiredService<TorroZoSubscriptionBootstrapService>();

        // The BASIC tier has a subscription product but the FREE tier has none.
        Assert.Equal((true, false), (await bootstrap.GetSubscriptionProductForTierAsync(MerchantTier.BASIC) != null,
            await bootstrap.GetSubscriptionProductForTierAsync(MerchantTier.FREE) != null));
        var again = await bootstrap.InitializeSubscriptionSystemAsync();
        // A second initialization creates nothing and finds the 3 products the startup already
        // made.
        Assert.Equal((0, 3), (again.TotalProductsCreated, again.TotalProductsExisting));
    }

    [Fact]
    public async Task Tier_changes_are_prorated_applied_now_or_at_period_end_and_can_be_cancelled()
    {
        var (services, subscriptions, merchantId) = await StartAsync();
        // Products for each tier must exist before a tier change can find its target price.
        await services.GetRequiredService<TorroZoSubscriptionBootstrapService>().InitializeSubscriptionSystemAsync();
        var tiers = services.GetRequiredService<SubscriptionUpgradeDowngradeService>();
        var start = DateTime.UtcNow.AddDays(-10);
        // A BASIC-priced subscription at 29 that started 10 days ago.
        var basic = await StoreAsync(services, await subscriptions.CreateSubscriptionAsync(DbObjectId.NewId(), DbObjectId.NewId(), merchantId,
            DbObjectId.NewId(), BillingCyclePeriod.Monthly, start), s => (s.RecurringAmount, s.RegularRecurringAmount) = (29m, 29m));
        // The full period length in days, used below to check the proration.
        var periodDays = (decimal)(basic.CurrentPeriodEndUtc - start).TotalDays;

        var upgrade = await tiers.RequestUpgradeAsync(basic.Id, merchantId, MerchantTier.PROFESSIONAL);

        var professional = await services.GetRequiredService<TorroZoSubscriptionBootstrapService>().GetSubscriptionProductForTierAsync(MerchantTier.PROFESSIONAL);
        var upgraded = (await subscriptions.GetByIdAsync(basic.Id, merchantId))!;
        // The upgrade is applied at once: the subscription moves to the PROFESSIONAL product at
        // 79.
        Assert.Equal((professional!.Id, 79m, SubscriptionChangeStatus.Applied), (upgraded.ProductId, upgraded.RecurringAmount, upgrade.Status));
        // The price gap 79 − 29 = 50 is charged for the days left in the period. For a 30-day
        // period that is 50 / 30 × 20 ≈ 33.33, with 0.05 allowed either way.
        Assert.InRange(upgrade.ProrationAmount!.Value, 50m / periodDays * (periodDays - 10) - 0.05m, 50m / periodDays * (periodDays - 10) + 0.05m);

        var downgrade = await tiers.RequestDowngradeAsync(basic.Id, merchantId, MerchantTier.BASIC);
        // A downgrade waits until the end of the current period and carries no proration.
        Assert.Equal((SubscriptionChangeStatus.Pending, upgraded.CurrentPeriodEndUtc, ProrationDirection.None),
            (downgrade.Status, downgrade.ScheduledEffectiveDateUtc!.Value, downgrade.ProrationDirection));
        // Its effective date is still in the future, so neither pass applies anything yet.
        Assert.Equal(0, await tiers.ProcessPendingChangeRequestsAsync());
        Assert.Equal(0, (await tiers.ProcessScheduledChangesAsync()).AppliedCount);
        Assert.Equal(SubscriptionChangeStatus.Cancelled, (await tiers.CancelChangeRequestAsync(downgrade.Id, merchantId)).Status);
        // A request that is already cancelled cannot be cancelled again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tiers.CancelChangeRequestAsync(downgrade.Id, merchantId));

        var due = await tiers.RequestDowngradeAsync(basic.Id, merchantId, MerchantTier.BASIC);
        var changes = services.GetRequiredService<SubscriptionChangeRequestRepository>();
        // The effective date is moved into the past through the repository so the scheduled pass
        // treats it as due.
        due.ScheduledEffectiveDateUtc = DateTime.UtcNow.AddMinutes(-1);
        await changes.UpdateAsync(due);
        var scheduled = await tiers.ProcessScheduledChangesAsync();
        Assert.Equal((1, due.Id.ToString()), (scheduled.AppliedCount, scheduled.AppliedChanges.Single().ChangeRequestId));
        // The applied downgrade brings the recurring amount back to the BASIC 29.
        Assert.Equal(29m, (await subscriptions.GetByIdAsync(basic.Id, merchantId))!.RecurringAmount);

        await StoreAsync(services, (await subscriptions.GetByIdAsync(basic.Id, merchantId))!, s => s.Status = SubscriptionStatus.Paused);
        // A Paused subscription cannot be upgraded.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tiers.RequestUpgradeAsync(basic.Id, merchantId, MerchantTier.ENTERPRISE));
    }
}
