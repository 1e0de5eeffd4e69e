/*
 * Runs recurring subscription billing: one pass bills every subscription due on a given date, and
 * another retries payment for past-due subscriptions on a backoff schedule. For each due
 * subscription, ProcessSubscriptionBillingAsync skips a period that already has a billing record,
 * discounts the amount using active offers, saves a pending record, queues an invoice PDF, then
 * takes payment and either marks the record paid and advances the period or marks it failed and
 * the subscription past due. A PDF callback later attaches the file URL to the record found by job
 * id, and RetryFailedBillingAsync re-attempts a single failed record. The retry pass keeps its
 * state on the subscription (PaymentRetryCount, LastPaymentRetryUtc) and suspends subscriptions
 * that reach the attempt limit.
 */
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Data.Platform.Biz.Subscriptions;
using TorroZo.Services.Platform.Documents;
using TorroZo.Common.Platform.Payments;

namespace TorroZo.Services.Platform.Biz.Subscriptions;

/// <summary>
/// Uses a primary constructor whose parameters are copied into readonly fields; the service keeps
/// no other state, so each call works only from what the repositories and gateway return.
/// </summary>
public class SubscriptionBillingService(
    SubscriptionRepository subscriptionRepository,
    SubscriptionBillingRecordRepository billingRepository,
    SubscriptionService subscriptionService,
    PdfGenerationQueueService pdfService,
    IPaymentGateway paymentGateway)
    : IOEliteService
{
    private readonly SubscriptionRepository _subscriptionRepository = subscriptionRepository;
    private readonly SubscriptionBillingRecordRepository _billingRepository = billingRepository;
    private readonly SubscriptionService _subscriptionService = subscriptionService;
    private readonly PdfGenerationQueueService _pdfService = pdfService;
    private readonly IPaymentGateway _paymentGateway = paymentGateway;

    /// <summary>
    /// Main billing engine - processes all due subscriptions
    /// </summary>
    public async Task<BillingRunResult> ProcessDueBillingsAsync(DateTime? asOfDate = null)
    {
        // processDate only chooses which subscriptions are due; BillingDate and other timestamps
        // on new records still come from the current UTC clock, so a back-dated run stamps records
        // with today's time.
        var processDate = asOfDate ?? DateTime.UtcNow;
        
        // Get all subscriptions due for billing
        var dueSubscriptions = await _subscriptionService.GetSubscriptionsDueForBillingAsync(processDate);
        
        // StartedAtUtc is taken after the due list has been loaded, so the query time is not part
        // of the run's measured span.
        var result = new BillingRunResult
        {
            StartedAtUtc = DateTime.UtcNow,
            TotalSubscriptions = dueSubscriptions.Count
        };

        // Subscriptions are billed one after another, and a throw from one is caught so the rest
        // of the run continues.
        foreach (var subscription in dueSubscriptions)
        {
            try
            {
                // SuccessCount counts every call that returns normally, which includes a period
                // already billed and a payment that was declined, because both return a record
                // instead of throwing.
                await ProcessSubscriptionBillingAsync(subscription);
                result.SuccessCount++;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, along with the subscription id and number,
                // so the result carries no stack trace.
                result.FailureCount++;
                result.Errors.Add(new BillingError
                {
                    SubscriptionId = subscription.Id,
                    SubscriptionNumber = subscription.SubscriptionNumber,
                    ErrorMessage = ex.Message
                });
                
                Console.WriteLine($"[BillingService] Error billing subscription {subscription.SubscriptionNumber}: {ex.Message}");
            }
        }

        result.CompletedAtUtc = DateTime.UtcNow;
        return result;
    }

    /// <summary>
    /// Process billing for a single subscription
    /// </summary>
    public async Task<SubscriptionBillingRecord> ProcessSubscriptionBillingAsync(Subscription subscription)
    {
        // Check if already billed for this period
        var existingBilling = await _billingRepository.GetBySubscriptionAndPeriodAsync(
            subscription.Id,
            subscription.CurrentPeriodStartUtc,
            subscription.CurrentPeriodEndUtc);

        // The lookup on subscription id plus period start and end makes a re-run idempotent: a
        // second run for the same period returns the stored record and does not charge again.
        if (existingBilling != null)
        {
            Console.WriteLine($"[BillingService] Subscription {subscription.SubscriptionNumber} period already billed, skipping");
            return existingBilling;
        }

        // Calculate billing amounts (apply offers)
        var (regularAmount, discountAmount, finalAmount, appliedOffers) = 
            CalculateBillingAmounts(subscription);

        // Create billing record
        var billingRecord = new SubscriptionBillingRecord
        {
            SubscriptionId = subscription.Id,
            OwnerMerchantId = subscription.OwnerMerchantId,
            CustomerId = subscription.CustomerId,
            PeriodStartUtc = subscription.CurrentPeriodStartUtc,
            PeriodEndUtc = subscription.CurrentPeriodEndUtc,
            BillingDate = DateTime.UtcNow,
            RegularAmount = regularAmount,
            DiscountAmount = discountAmount,
            Amount = finalAmount,
            CurrencyCode = subscription.CurrencyCode,
            AppliedOffers = appliedOffers,
            Status = BillingStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };

        // The record is saved before the invoice and payment steps, which read billingRecord.Id
        // for the invoice number, the transaction id and the payment metadata.
        await _billingRepository.CreateAsync(billingRecord);

        // Queue invoice PDF generation
        try
        {
            // Invoice data is built from the saved record, so it shows the discounted Amount and
            // the offer snapshots worked out above.
            var invoiceData = BuildInvoiceData(subscription, billingRecord);
            var pdfJobId = await _pdfService.GenerateSubscriptionInvoicePdfAsync(
                subscription.Id.ToString(), 
                invoiceData, 
                subscription.OwnerMerchantId.ToString(),
                null);
            
            // The job id is stored so HandleInvoicePdfReadyAsync can later find this record when
            // the PDF callback arrives; if queuing throws, the record stays without a job id and
            // billing goes on.
            billingRecord.InvoicePdfJobId = pdfJobId;
            await _billingRepository.UpdateAsync(billingRecord);
        }
        catch (Exception ex)
        {
            // A PDF failure is only logged; the billing record and payment continue regardless.
            Console.WriteLine($"[BillingService] Failed to queue invoice PDF: {ex.Message}");
            // Don't fail billing if PDF generation fails
        }

        // Process payment
        var paymentSuccess = await AttemptPaymentAsync(subscription, billingRecord);

        // Invoice billing always counts as success here, so invoiced periods are marked Paid and
        // advanced just like a card charge that went through.
        if (paymentSuccess)
        {
            billingRecord.Status = BillingStatus.Paid;
            await _billingRepository.UpdateAsync(billingRecord);

            // Advance subscription to next billing period
            await _subscriptionService.AdvanceToNextPeriodAsync(subscription);

            // Update subscription total billed
            subscription.TotalAmountBilled += finalAmount;
            // This save also writes the offer changes made in CalculateBillingAmounts (consumed
            // cycles, expiry), because those were applied to the subscription's own offer objects.
            await _subscriptionRepository.UpdateAsync(subscription);
        }
        else
        {
            // Payment failed - mark as past due
            billingRecord.Status = BillingStatus.Failed;
            // The failed path saves the record first, then flags the subscription past due by id,
            // which makes it a candidate for RetryFailedPaymentsAsync and RetryFailedBillingAsync.
            billingRecord.ErrorMessage = "Payment processing failed";
            await _billingRepository.UpdateAsync(billingRecord);

            await _subscriptionService.MarkAsPastDueAsync(
                subscription.Id, 
                subscription.OwnerMerchantId,
                "Payment failed for billing period");
        }

        // The caller gets the same object that was persisted, with the final status and any
        // transaction id.
        return billingRecord;
    }

    /// <summary>
    /// Attempt to process payment via gateway
    /// </summary>
    private async Task<bool> AttemptPaymentAsync(
        Subscription subscription, 
        SubscriptionBillingRecord billingRecord)
    {
        // For invoice billing, payment is pending (customer pays later)
        if (subscription.BillingType == SubscriptionBillingType.Invoice)
        {
            // Invoice subscriptions never reach the gateway; the record is labelled as an invoice
            // and treated as settled for billing purposes.
            billingRecord.PaymentMethodType = "Invoice";
            // The transaction id is "INV-", the current UTC date as yyyyMMdd, a dash, then the
            // record id.
            billingRecord.TransactionId = $"INV-{DateTime.UtcNow:yyyyMMdd}-{billingRecord.Id}";
            // Returning true sends the caller down the paid path.
            return true; // Invoice created successfully
        }

        // For charge_automatically, process actual payment
        if (subscription.BillingType == SubscriptionBillingType.ChargeAutomatically)
        {
            // Create payment request
            var paymentRequest = new PaymentRequest
            {
                Amount = billingRecord.Amount,
                Currency = "GBP",
                PaymentMethodId = subscription.PaymentMethodToken, // Tokenized card
                CustomerId = subscription.CustomerId.ToString(),
                Description = $"Subscription billing for {subscription.SubscriptionNumber}",
                Metadata = new Dictionary<string, string>
                {
                    { "subscription_id", subscription.Id.ToString() },
                    { "billing_record_id", billingRecord.Id.ToString() }
                }
            };

            // Process payment through gateway
            var paymentResult = await _paymentGateway.ProcessPaymentAsync(paymentRequest);
            
            // PaymentMethodType and TransactionId are set on the record whether or not the charge
            // succeeded; the caller persists them on both the paid and the failed path.
            billingRecord.PaymentMethodType = "CreditCard";
            billingRecord.TransactionId = paymentResult.TransactionId;
            
            // Only IsSuccess decides the outcome; a thrown gateway exception propagates to the
            // caller instead of producing false.
            return paymentResult.IsSuccess;
        }

        // Any billing type other than Invoice or ChargeAutomatically returns false, so the caller
        // marks the record failed and the subscription past due.
        return false;
    }

    /// <summary>
    /// Calculate billing amounts including offer discounts
    /// </summary>
    private (decimal RegularAmount, decimal DiscountAmount, decimal FinalAmount, List<BillingOfferSnapshot>? Offers) 
        CalculateBillingAmounts(Subscription subscription)
    {
        // Percentage offers are all taken from this undiscounted amount, not from a running total,
        // so two 10% offers on 50 give 5 + 5 = 10.
        var regularAmount = subscription.RegularRecurringAmount;
        // Starts at zero so a subscription with no usable offers is billed the full regular
        // amount.
        var discountAmount = 0m;
        // Stays null when the subscription has no offers at all, and becomes an empty list when
        // offers exist but none apply.
        List<BillingOfferSnapshot>? appliedOfferSnapshots = null;

        if (subscription.AppliedOffers != null && subscription.AppliedOffers.Any())
        {
            // Created before filtering, so a subscription whose offers are all inactive or expired
            // gets an empty snapshot list rather than null.
            appliedOfferSnapshots = [];

            // Only offers that are active when the loop reaches them are used; an offer expired
            // here is skipped for this bill and stays inactive afterward.
            foreach (var offer in subscription.AppliedOffers.Where(o => o.IsActive))
            {
                // Check if offer has expired based on billing cycles
                if (offer.DurationBillingCycles.HasValue && 
                    offer.BillingCyclesConsumed >= offer.DurationBillingCycles.Value)
                {
                    // Offer expired
                    offer.IsActive = false;
                    // Expiry example: with DurationBillingCycles 3 and BillingCyclesConsumed 3 the
                    // offer is closed here; with 2 consumed it still applies, its snapshot shows
                    // cycle 3, and the counter rises to 3.
                    offer.EndedOnUtc = DateTime.UtcNow;
                    offer.EndReason = OfferEndReason.Expired;
                    // An expired offer adds no discount and no snapshot.
                    continue;
                }

                // Calculate discount for this offer
                decimal offerDiscount;
                // An offer with no DurationBillingCycles never hits the expiry check above and
                // applies on every cycle while it stays active.
                if (offer.IsPercentage)
                {
                    // A missing percentage counts as 0; for example, 20% of a regular amount of 50
                    // gives 50 * 20 / 100 = 10.
                    offerDiscount = regularAmount * offer.DiscountPercentage.GetValueOrDefault() / 100m;
                }
                else
                {
                    // A fixed discount is taken as stored, whatever the regular amount is.
                    offerDiscount = offer.DiscountAmount;
                }

                // Apply to total discount
                discountAmount += offerDiscount;

                // Create snapshot for billing record
                appliedOfferSnapshots.Add(new BillingOfferSnapshot
                {
                    SalesOfferId = offer.SalesOfferId,
                    OfferName = offer.OfferName,
                    CouponCode = offer.CouponCode,
                    DiscountAmount = offerDiscount,
                    DiscountPercentage = offer.DiscountPercentage,
                    BillingCycleNumber = offer.BillingCyclesConsumed + 1
                });

                // Increment consumed billing cycles
                offer.BillingCyclesConsumed++;
            }
        }

        // The final amount is clamped at zero, while DiscountAmount keeps the full sum; for
        // example, regular 30 with fixed discounts of 10 and 25 gives DiscountAmount 35 and final
        // 0.
        var finalAmount = Math.Max(0, regularAmount - discountAmount);

        // The offer objects on the subscription were changed in place, and those changes reach
        // storage only when the subscription is later saved.
        return (regularAmount, discountAmount, finalAmount, appliedOfferSnapshots);
    }

    /// <summary>
    /// Build data for invoice PDF generation
    /// </summary>
    private object BuildInvoiceData(Subscription subscription, SubscriptionBillingRecord billingRecord)
    {
        // Invoice numbers join the subscription number and the billing record id, so each record
        // gets its own number.
        var invoiceNumber = $"INV-{subscription.SubscriptionNumber}-{billingRecord.Id}";
        // The invoice date is the record's billing date, which is the UTC time the record was
        // created.
        var invoiceDate = billingRecord.BillingDate;
        // Due date is 30 days after billing, matching PaymentTermsDays below.
        var dueDate = billingRecord.BillingDate.AddDays(30); // Net 30

        // Tax and total are worked from the final Amount, while Subtotal is RegularAmount minus
        // DiscountAmount; for Amount 40 that gives TaxAmount 8 and Total 48. When discounts exceed
        // the regular amount, Subtotal is negative while Amount is 0. OfferName shows only the
        // first snapshot, and Discounts is null when the record has no snapshot list.
        // BillingPeriod gets "ly" appended, so a value that renders as Month becomes "Monthly
        // subscription".
        return new
        {
            // Header
            InvoiceNumber = invoiceNumber,
            InvoiceDate = invoiceDate,
            DueDate = dueDate,
            
            // Subscription details
            Subscription = new
            {
                ProductName = subscription.ProductName ?? "Subscription Plan",
                BillingPeriod = $"{subscription.BillingPeriod}ly subscription",
                PeriodStart = subscription.CurrentPeriodStartUtc,
                PeriodEnd = subscription.CurrentPeriodEndUtc,
                Amount = billingRecord.Amount
            },
            
            // Customer
            Customer = new
            {
                Name = subscription.CustomerName,
                Email = subscription.CustomerEmail
            },
            
            // Merchant
            MerchantName = subscription.OwnerMerchantName,
            CurrencyCode = subscription.CurrencyCode,
            
            // Amounts
            RegularAmount = billingRecord.RegularAmount,
            DiscountAmount = billingRecord.DiscountAmount,
            OfferName = billingRecord.AppliedOffers?.FirstOrDefault()?.OfferName,
            
            // Totals
            Subtotal = billingRecord.RegularAmount - billingRecord.DiscountAmount,
            TaxAmount = billingRecord.Amount * 0.20m, // 20% VAT
            Total = billingRecord.Amount * 1.20m,     // With tax
            
            // Payment terms
            PaymentTermsDays = 30,
            
            // Discounts
            Discounts = billingRecord.AppliedOffers?.Select(o => new {
                Description = $"Discount: {o.OfferName}",
                Quantity = 1,
                UnitPrice = -o.DiscountAmount,
                Amount = -o.DiscountAmount
            }).ToList()
        };
    }

    /// <summary>
    /// Handle PDF generation completion callback
    /// </summary>
    public async Task HandleInvoicePdfReadyAsync(string subscriptionId, string jobId, string fileUrl)
    {
        // The callback supplies the subscription id as a string, so it has to be parsed before the
        // lookup.
        DbObjectId id;
        if (!DbObjectId.TryParse(subscriptionId, out id))
        {
            // An unparsable id throws, whereas an unknown job id below is only logged.
            throw new ArgumentException($"Invalid subscription ID: {subscriptionId}");
        }
        // Every record for the subscription is loaded and searched in memory for the job id saved
        // when the PDF was queued.
        var allBillingRecords = await _billingRepository.GetBySubscriptionIdAsync(id, DbObjectId.Empty);
        var billingRecord = allBillingRecords.FirstOrDefault(r => r.InvoicePdfJobId == jobId);
        
        // A callback whose job id matches no record is logged and ignored without an error.
        if (billingRecord == null)
        {
            Console.WriteLine($"[BillingService] No billing record found for job {jobId}");
            return;
        }

        // Only the PDF URL changes; status and amounts are left as they are.
        billingRecord.InvoicePdfUrl = fileUrl;
        await _billingRepository.UpdateAsync(billingRecord);

        Console.WriteLine($"[BillingService] Invoice PDF ready: {fileUrl}");
    }

    /// <summary>
    /// Retry failed billing for a specific record
    /// </summary>
    public async Task<SubscriptionBillingRecord> RetryFailedBillingAsync(DbObjectId billingRecordId, DbObjectId merchantId)
    {
        // The lookup is scoped by merchant id, so a record belonging to another merchant comes
        // back as not found.
        var billingRecord = await _billingRepository.GetByIdAsync(billingRecordId, merchantId);
        if (billingRecord == null)
        {
            throw new Exception($"Billing record {billingRecordId} not found");
        }

        // Only records in Failed status may be retried; a Paid, Pending or Processing record
        // throws.
        if (billingRecord.Status != BillingStatus.Failed)
        {
            throw new Exception("Billing record is not in failed state");
        }

        // The subscription is loaded fresh with the same merchant scope, because
        // AttemptPaymentAsync reads its billing type and payment token.
        var subscription = await _subscriptionRepository.GetByIdAsync(billingRecord.SubscriptionId, merchantId);
        if (subscription == null)
        {
            throw new Exception($"Subscription {billingRecord.SubscriptionId} not found");
        }

        // Update attempt tracking
        billingRecord.AttemptCount++;
        // The attempt is recorded before the gateway call, so a gateway exception propagates and
        // leaves the record stored as Processing with the higher AttemptCount.
        billingRecord.LastAttemptDateUtc = DateTime.UtcNow;
        // Processing is saved so the record does not show as Failed while the payment is in
        // flight.
        billingRecord.Status = BillingStatus.Processing;
        await _billingRepository.UpdateAsync(billingRecord);

        // Retry payment
        var paymentSuccess = await AttemptPaymentAsync(subscription, billingRecord);

        // On success this method neither advances the billing period nor adds to
        // TotalAmountBilled; it only settles the record and may reactivate the subscription.
        if (paymentSuccess)
        {
            billingRecord.Status = BillingStatus.Paid;
            // The failure text left by the original billing attempt is cleared once the record is
            // paid.
            billingRecord.ErrorMessage = null;
            await _billingRepository.UpdateAsync(billingRecord);

            // Reactivate subscription if it was past due
            if (subscription.Status == SubscriptionStatus.PastDue)
            {
                // Reactivation happens only from PastDue; a subscription in any other status keeps
                // its status even after the record is paid.
                subscription.Status = SubscriptionStatus.Active;
                subscription.FailedPaymentAttempts = 0;
                subscription.LastPaymentErrorMessage = null;
                await _subscriptionRepository.UpdateAsync(subscription);
            }
        }
        else
        {
            // Failed is set again because the status was changed to Processing before the attempt.
            billingRecord.Status = BillingStatus.Failed;
            // The next retry time is set 24 hours after this attempt.
            billingRecord.NextRetryDateUtc = DateTime.UtcNow.AddHours(24);
            await _billingRepository.UpdateAsync(billingRecord);
        }

        // The returned record reflects the outcome of this attempt, Paid or Failed.
        return billingRecord;
    }

    /// <summary>
    /// Get billing history for a subscription
    /// </summary>
    public async Task<(List<SubscriptionBillingRecord> Records, long TotalCount)> GetBillingHistoryAsync(
        DbObjectId subscriptionId, 
        DbObjectId merchantId,
        int page,
        int pageSize)
    {
        // Every record for the subscription is loaded, then sorted and paged in memory.
        var allRecords = await _billingRepository.GetBySubscriptionIdAsync(subscriptionId, merchantId);
        
        // TotalCount is the number of records before paging, so callers can work out how many
        // pages exist.
        var totalCount = allRecords.Count;
        // Newest records come first; page is 1-based, so page 2 with pageSize 10 skips 10 and
        // takes the next 10. A page of 0 or less gives a skip of zero or below, which LINQ treats
        // as no skip.
        var records = allRecords
            .OrderByDescending(r => r.BillingDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        return (records, totalCount);
    }

    #region Payment Retry Operations

    /// <summary>
    /// Retry failed payments following a backoff schedule
    /// Implements automatic retry for past_due subscriptions
    /// </summary>
    public async Task<PaymentRetryResult> RetryFailedPaymentsAsync(
        int maxRetryAttempts,
        int[] retryDelayHours,
        CancellationToken cancellationToken = default)
    {
        // StartedAtUtc is set before any work so that it still holds if the loop throws.
        var result = new PaymentRetryResult
        {
            StartedAtUtc = DateTime.UtcNow
        };

        try
        {
            // A single timestamp is used for every backoff check and stored as
            // LastPaymentRetryUtc, so all subscriptions in one run are measured against the same
            // instant.
            var now = DateTime.UtcNow;
            
            // Get all subscriptions that are past_due
            var pastDueSubscriptions = await _subscriptionService.GetSubscriptionsByStatusAsync(
                SubscriptionStatus.PastDue);

            // Subscriptions are handled one after another, each inside its own try so one failure
            // does not stop the run.
            foreach (var subscription in pastDueSubscriptions)
            {
                // Cancellation is only checked between subscriptions; a payment already in
                // progress finishes, and the partial result is still returned with CompletedAtUtc
                // set.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Exceptions from the check, the payment or the save are caught here and counted
                // for this subscription only.
                try
                {
                    // Check if we should retry this subscription
                    var shouldRetry = ShouldRetryPayment(subscription, now, maxRetryAttempts, retryDelayHours);
                    
                    // Not retrying covers two cases, still inside the backoff window or out of
                    // attempts, and both add to SkippedCount.
                    if (!shouldRetry.ShouldRetry)
                    {
                        result.SkippedCount++;
                        
                        // Suspension sets the status to Suspended, so these subscriptions drop out
                        // of later past-due runs.
                        if (shouldRetry.MaxRetriesExceeded)
                        {
                            // A subscription that reaches the limit is counted both here and in
                            // SkippedCount.
                            result.MaxRetriesExceededCount++;
                            result.MaxRetriesExceededIds.Add(subscription.Id.ToString());
                            
                            // Move to suspended status requiring manual intervention
                            await MarkSubscriptionForManualInterventionAsync(subscription);
                        }
                        
                        // The subscription is skipped for this run without any payment attempt.
                        continue;
                    }

                    // attemptNumber is 1-based: a subscription with no stored retry count makes
                    // attempt 1.
                    var attemptNumber = shouldRetry.CurrentRetryAttempt + 1;
                    
                    // Track attempt breakdown
                    if (!result.RetryAttemptBreakdown.ContainsKey(attemptNumber))
                    {
                        // The entry is created on first use so the increment below always has a
                        // key to update.
                        result.RetryAttemptBreakdown[attemptNumber] = 0;
                    }
                    // Counts how many subscriptions made each attempt number this run, for example
                    // {1: 4, 2: 1}.
                    result.RetryAttemptBreakdown[attemptNumber]++;

                    // Attempt to process the payment
                    var paymentSuccess = await RetryPaymentAsync(subscription, attemptNumber);

                    // A successful retry only reactivates the subscription and resets its retry
                    // counters; no billing record is updated in this path.
                    if (paymentSuccess)
                    {
                        // Payment succeeded - reactivate subscription
                        subscription.Status = SubscriptionStatus.Active;
                        // Resetting the count to 0 means a later failure starts the backoff
                        // schedule again from the first attempt.
                        subscription.PaymentRetryCount = 0;
                        // Clearing the last retry time matches the reset count, so
                        // ShouldRetryPayment would allow an immediate attempt next time.
                        subscription.LastPaymentRetryUtc = null;
                        subscription.UpdatedOnUtc = DateTime.UtcNow;
                        
                        // Saving the subscription persists the status change and the cleared
                        // counters.
                        await _subscriptionRepository.UpdateAsync(subscription);
                        
                        result.SuccessCount++;
                        result.SuccessfulSubscriptionIds.Add(subscription.Id.ToString());
                        
                        // The log line records the subscription number and the attempt number that
                        // succeeded.
                        Console.WriteLine($"[PaymentRetry] Successfully retried payment for subscription {subscription.SubscriptionNumber} (attempt {attemptNumber})");
                    }
                    else
                    {
                        // Payment failed again - update retry count
                        subscription.PaymentRetryCount = attemptNumber;
                        // Storing the shared run time starts the backoff clock for the next
                        // attempt.
                        subscription.LastPaymentRetryUtc = now;
                        subscription.UpdatedOnUtc = DateTime.UtcNow;
                        
                        // The incremented count and time must be saved, or the next run would
                        // repeat this attempt number straight away.
                        await _subscriptionRepository.UpdateAsync(subscription);
                        
                        // The failure is counted and its id listed, unlike the exception path
                        // below, which only counts.
                        result.FailedCount++;
                        result.FailedSubscriptionIds.Add(subscription.Id.ToString());
                        
                        // The log shows the attempt against the limit, for example attempt 2/3.
                        Console.WriteLine($"[PaymentRetry] Payment retry failed for subscription {subscription.SubscriptionNumber} (attempt {attemptNumber}/{maxRetryAttempts})");
                    }
                }
                catch (Exception ex)
                {
                    // An exception adds to FailedCount without adding the id to
                    // FailedSubscriptionIds, so that list can be shorter than the count.
                    result.FailedCount++;
                    Console.WriteLine($"[PaymentRetry] Error retrying payment for subscription {subscription.SubscriptionNumber}: {ex.Message}");
                }
            }

            result.CompletedAtUtc = DateTime.UtcNow;
            
            return result;
        }
        catch (Exception ex)
        {
            // Only errors outside the per-subscription try land here, such as the past-due query
            // failing.
            Console.WriteLine($"[PaymentRetry] Fatal error: {ex.Message}");
            result.CompletedAtUtc = DateTime.UtcNow;
            // The error is rethrown after stamping CompletedAtUtc, so the caller gets the
            // exception and not the partial result.
            throw;
        }
    }

    /// <summary>
    /// Determines if a payment should be retried based on backoff schedule
    /// </summary>
    private (bool ShouldRetry, int CurrentRetryAttempt, bool MaxRetriesExceeded) ShouldRetryPayment(
        Subscription subscription,
        DateTime now,
        int maxRetryAttempts,
        int[] retryDelayHours)
    {
        // A subscription with no retry count yet is treated as having 0 retries.
        var currentRetryCount = subscription.PaymentRetryCount ?? 0;

        // Check if max retries exceeded
        if (currentRetryCount >= maxRetryAttempts)
        {
            // Example: with maxRetryAttempts 3 and a count of 3, no retry is made and the
            // subscription is reported as over the limit.
            return (false, currentRetryCount, true);
        }

        // First retry or no previous retry
        if (currentRetryCount == 0 || subscription.LastPaymentRetryUtc == null)
        {
            // A first retry, or one with no recorded time, goes ahead at once without waiting for
            // any delay.
            return (true, currentRetryCount, false);
        }

        // Calculate backoff delay
        var delayIndex = Math.Min(currentRetryCount, retryDelayHours.Length - 1);
        // The delay is taken from the schedule by the current count, capped at the last entry;
        // with [24, 48, 72] and a count of 1 the wait is 48 hours, and a count of 4 or more waits
        // 72. Because this line is reached only with a count of 1 or more, the first entry is read
        // only when the schedule has one element.
        var requiredDelay = TimeSpan.FromHours(retryDelayHours[delayIndex]);
        // Elapsed time is measured against the run's shared "now", not the moment of this call.
        var timeSinceLastRetry = now - subscription.LastPaymentRetryUtc.Value;

        // Check if enough time has passed since last retry
        var shouldRetry = timeSinceLastRetry >= requiredDelay;

        // The current count is returned unchanged; the caller adds one to get the attempt number.
        return (shouldRetry, currentRetryCount, false);
    }

    /// <summary>
    /// Attempt to process payment for a specific retry attempt
    /// </summary>
    private async Task<bool> RetryPaymentAsync(Subscription subscription, int attemptNumber)
    {
        // Create payment request
        var paymentRequest = new PaymentRequest
        {
            Amount = subscription.RecurringAmount,
            Currency = "GBP",
            PaymentMethodId = subscription.PaymentMethodToken,
            CustomerId = subscription.CustomerId.ToString(),
            Description = $"Payment retry #{attemptNumber} for subscription {subscription.SubscriptionNumber}",
            Metadata = new Dictionary<string, string>
            {
                { "subscription_id", subscription.Id.ToString() },
                { "retry_attempt", attemptNumber.ToString() }
            }
        };

        // Process payment through gateway
        var paymentResult = await _paymentGateway.ProcessPaymentAsync(paymentRequest);

        // The transaction id is only written to the log; nothing in this path stores it.
        Console.WriteLine($"[PaymentRetry] Payment retry for {subscription.SubscriptionNumber}: " +
                        $"Attempt {attemptNumber}, Success: {paymentResult.IsSuccess}, " +
                        $"TxnId: {paymentResult.TransactionId}");

        // Only IsSuccess is returned; a gateway exception propagates to the caller's
        // per-subscription catch.
        return paymentResult.IsSuccess;
    }

    /// <summary>
    /// Mark subscription for manual intervention after max retries exceeded
    /// </summary>
    private async Task MarkSubscriptionForManualInterventionAsync(Subscription subscription)
    {
        // Suspended ends automatic retries, because only PastDue subscriptions are selected for
        // retry.
        subscription.Status = SubscriptionStatus.Suspended;
        // Notes is overwritten rather than appended to, and it records the retry count and the
        // last retry time.
        subscription.Notes = $"Payment failed after {subscription.PaymentRetryCount} retry attempts. " +
                           $"Manual intervention required. Last retry: {subscription.LastPaymentRetryUtc:yyyy-MM-dd HH:mm:ss}";
        // The update time is refreshed before the subscription is saved.
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        // This runs inside the caller's try, so a failed save is counted as a failure for that
        // subscription.
        await _subscriptionRepository.UpdateAsync(subscription);

        // The log line marks the subscription as suspended after reaching the retry limit.
        Console.WriteLine($"[PaymentRetry] Subscription {subscription.SubscriptionNumber} suspended - max retries exceeded");
    }

    #endregion
}

/// <summary>
/// Summary of one ProcessDueBillingsAsync run; SuccessCount plus FailureCount equals
/// TotalSubscriptions once the run finishes.
/// </summary>
public class BillingRunResult
{
    public DateTime StartedAtUtc { get; set; }
    /// <summary>
    /// Nullable, but ProcessDueBillingsAsync always sets it before returning.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    public int TotalSubscriptions { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    /// <summary>
    /// Holds one entry per subscription whose billing threw during the run.
    /// </summary>
    public List<BillingError> Errors { get; set; } = [];
}

/// <summary>
/// Identifies one subscription whose billing threw, with the exception message only.
/// </summary>
public class BillingError
{
    public DbObjectId SubscriptionId { get; set; }
    public string SubscriptionNumber { get; set; }
    public string ErrorMessage { get; set; }
}

/// <summary>
/// Summary of one RetryFailedPaymentsAsync run, filled in as each past-due subscription is handled.
/// </summary>
public class PaymentRetryResult
{
    /// <summary>
    /// When the retry process started (UTC)
    /// </summary>
    public DateTime StartedAtUtc { get; set; }
    
    /// <summary>
    /// When the retry process completed (UTC)
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    
    /// <summary>
    /// Number of successful retries
    /// </summary>
    public int SuccessCount { get; set; }
    
    /// <summary>
    /// Number of failed retries
    /// </summary>
    public int FailedCount { get; set; }
    
    /// <summary>
    /// Number of subscriptions skipped (within backoff period or max retries exceeded)
    /// </summary>
    public int SkippedCount { get; set; }
    
    /// <summary>
    /// Number of subscriptions that exceeded max retry attempts
    /// </summary>
    public int MaxRetriesExceededCount { get; set; }
    
    /// <summary>
    /// List of subscription IDs that were successfully retried
    /// </summary>
    public List<string> SuccessfulSubscriptionIds { get; set; } = [];
    
    /// <summary>
    /// List of subscription IDs that failed retry
    /// </summary>
    public List<string> FailedSubscriptionIds { get; set; } = [];
    
    /// <summary>
    /// List of subscription IDs that exceeded max retries
    /// </summary>
    public List<string> MaxRetriesExceededIds { get; set; } = [];
    
    /// <summary>
    /// Breakdown of retry attempts by attempt number
    /// </summary>
    public Dictionary<int, int> RetryAttemptBreakdown { get; set; } = [];
}
