/*
 * Computes per-channel product feed billing and usage figures from two repositories: one holds
 * channels with their counters and billing configuration, the other holds a channel's products.
 * TrackUsageAsync bumps a channel's cumulative counters and saves the channel. The read methods
 * derive charges from the configured base rate, free product allowance and per-product rate.
 * GetCurrentBillingPeriodAsync and CalculateEstimatedCharges apply the same formula: the base rate
 * plus the per-product rate for each published product beyond the allowance. CalculateBillingAsync
 * reuses GetCurrentBillingPeriodAsync, then stamps the channel's last billing calculation time.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Data.Platform.ProductFeeds;
using TorroZo.Services.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds
{
    public class ProductFeedBillingService : IProductFeedBillingService
    {
        private readonly ILogger<ProductFeedBillingService> _logger;
        /// <summary>
        /// Source of channels; each carries the Statistics counters and BillingConfig rates this
        /// service reads, and is written back after any change.
        /// </summary>
        private readonly IProductFeedRepository _channelRepository;
        /// <summary>
        /// Source of a channel's products, whose Status decides which ones count toward charges.
        /// </summary>
        private readonly IProductFeedProductRepository _productRepository;
        
        public ProductFeedBillingService(
            ILogger<ProductFeedBillingService> logger,
            IProductFeedRepository channelRepository,
            IProductFeedProductRepository productRepository)
        {
            _logger = logger;
            _channelRepository = channelRepository;
            _productRepository = productRepository;
        }

        /// <summary>
        /// Increments the Statistics counter matching the action, then saves the channel. Failures
        /// are logged but not rethrown, so callers never see an exception from here.
        /// </summary>
        public async Task TrackUsageAsync(DbObjectId channelId, ProductFeedUsageAction action, DbObjectId productId)
        {
            _logger.LogDebug("Tracking usage for channel {ChannelId}, action {Action}, product {ProductId}",
                channelId, action, productId);

            try
            {
                _logger.LogInformation("Usage tracked: Channel {ChannelId}, Action {Action}, Product {ProductId}",
                    channelId, action, productId);

                // Update channel statistics
                var channel = await _channelRepository.GetByIdAsync(channelId);
                // An unknown channel is skipped without error or save.
                if (channel != null)
                {
                    // Increment relevant counters based on action
                    switch (action)
                    {
                        case ProductFeedUsageAction.ProductPublished:
                            channel.Statistics.TotalProductsPublished++;
                            break;
                        case ProductFeedUsageAction.ProductUpdated:
                            channel.Statistics.TotalProductsUpdated++;
                            break;
                        case ProductFeedUsageAction.ProductRemoved:
                            channel.Statistics.TotalProductsRemoved++;
                            break;
                        case ProductFeedUsageAction.InventoryUpdated:
                            channel.Statistics.TotalInventoryUpdates++;
                            break;
                        case ProductFeedUsageAction.PriceUpdated:
                            channel.Statistics.TotalPriceUpdates++;
                            break;
                    }

                    // Runs after the switch for every action, so an action with no matching case
                    // still refreshes the activity time and triggers a save.
                    channel.Statistics.LastActivityUtc = DateTime.UtcNow;
                    // The whole channel object, as loaded above with its incremented counter, is
                    // written back.
                    await _channelRepository.UpdateAsync(channel);
                }
            }
            catch (Exception ex)
            {
                // Covers errors from both the repository read and the update.
                _logger.LogError(ex, "Error tracking usage for channel {ChannelId}", channelId);
            }
        }

        /// <summary>
        /// Builds the billing figures for the calendar month containing the current UTC time.
        /// Throws ArgumentException for an unknown channel.
        /// </summary>
        public async Task<ProductFeedCurrentBillingPeriod> GetCurrentBillingPeriodAsync(DbObjectId channelId)
        {
            var channel = await _channelRepository.GetByIdAsync(channelId);
            if (channel == null)
                throw new ArgumentException($"Channel {channelId} not found");

            // Get current month period
            var now = DateTime.UtcNow;
            var periodStart = new DateTime(now.Year, now.Month, 1);
            // Last day of the month: a period starting on the 1st of February in a leap year gives
            // the 1st of March minus one day, the 29th of February.
            var periodEnd = periodStart.AddMonths(1).AddDays(-1);

            // Get product count for billing calculation
            var activeProducts = await _productRepository.GetActiveProductsByChannelAsync(channelId);
            // Only published products count, even among those the repository returns as active.
            var productCount = activeProducts.Count(p => p.Status == ProductFeedProductStatus.Published);

            // Calculate billing
            var baseRateCharge = channel.BillingConfig.MonthlyBaseRate;
            var includedProducts = channel.BillingConfig.IncludedProductsInBaseRate;
            // Clamped at zero: with 120 published products and 100 included, 20 are billable; with
            // 80 published, 0 rather than -20.
            var billableProducts = Math.Max(0, productCount - includedProducts);
            
            // An int times a decimal rate gives a decimal, so 20 billable products at 0.50 gives
            // 10.00.
            var productUsageCharge = billableProducts * channel.BillingConfig.PerProductRate;
            var totalCharge = baseRateCharge + productUsageCharge;
            var discountApplied = 0.0m;
            var finalAmount = totalCharge - discountApplied;

            return new ProductFeedCurrentBillingPeriod
            {
                ChannelId = channelId,
                PeriodStart = periodStart,
                PeriodEnd = periodEnd,
                BaseRateCharge = baseRateCharge,
                ProductUsageCharge = productUsageCharge,
                TotalCharge = totalCharge,
                DiscountApplied = discountApplied,
                FinalAmount = finalAmount,
                ProductCount = productCount,
                FreeProductAllowance = includedProducts,
                BillableProducts = billableProducts,
                IsCurrent = true,
                Status = ProductFeedBillingPeriodStatus.Active
            };
        }

        /// <summary>
        /// Returns one entry per calendar month from the month of fromDate through the month of
        /// toDate inclusive. An unknown channel yields an empty list rather than an exception.
        /// </summary>
        public async Task<List<ProductFeedCurrentBillingPeriod>> GetBillingHistoryAsync(DbObjectId channelId, 
            DateTime? fromDate = null, DateTime? toDate = null)
        {
            var billingHistory = new List<ProductFeedCurrentBillingPeriod>();
            var endDate = toDate ?? DateTime.UtcNow;
            // Without fromDate the range starts twelve months before the end date, which with the
            // inclusive loop gives 13 monthly entries.
            var startDate = fromDate ?? endDate.AddMonths(-12); // Default to last 12 months

            var channel = await _channelRepository.GetByIdAsync(channelId);
            if (channel == null)
                return billingHistory;

            // Generate monthly billing periods
            var currentPeriod = new DateTime(startDate.Year, startDate.Month, 1);
            // Both bounds are moved to the 1st of their month, so partial months at either end
            // still produce a full-month entry.
            var endPeriod = new DateTime(endDate.Year, endDate.Month, 1);

            // From the 15th of one month to the 2nd of two months later yields three periods. If
            // the start month is after the end month, the list is empty.
            while (currentPeriod <= endPeriod)
            {
                var periodStart = currentPeriod;
                var periodEnd = periodStart.AddMonths(1).AddDays(-1);

                var baseRateCharge = channel.BillingConfig.MonthlyBaseRate;
                var productCount = 0;
                var includedProducts = channel.BillingConfig.IncludedProductsInBaseRate;
                var billableProducts = Math.Max(0, productCount - includedProducts);
                var productUsageCharge = billableProducts * channel.BillingConfig.PerProductRate;
                var totalCharge = baseRateCharge + productUsageCharge;

                // Every month uses the channel's present BillingConfig. IsCurrent is true only for
                // the month matching the current UTC year and month. Status is Completed once a
                // full month has elapsed since the period start, otherwise Active.
                var billingPeriod = new ProductFeedCurrentBillingPeriod
                {
                    ChannelId = channelId,
                    PeriodStart = periodStart,
                    PeriodEnd = periodEnd,
                    BaseRateCharge = baseRateCharge,
                    ProductUsageCharge = productUsageCharge,
                    TotalCharge = totalCharge,
                    DiscountApplied = 0,
                    FinalAmount = totalCharge,
                    ProductCount = productCount,
                    FreeProductAllowance = includedProducts,
                    BillableProducts = billableProducts,
                    IsCurrent = currentPeriod.Year == DateTime.UtcNow.Year && currentPeriod.Month == DateTime.UtcNow.Month,
                    Status = periodStart.AddMonths(1) <= DateTime.UtcNow ? ProductFeedBillingPeriodStatus.Completed : ProductFeedBillingPeriodStatus.Active
                };

                billingHistory.Add(billingPeriod);
                currentPeriod = currentPeriod.AddMonths(1);
            }

            return billingHistory;
        }

        /// <summary>
        /// Reports current product counts and the channel's cumulative counters. The date argument
        /// is only copied into TrackingDate and does not filter products or counters.
        /// </summary>
        public async Task<ProductFeedUsageTracking> GetUsageTrackingAsync(DbObjectId channelId, DateTime date)
        {
            var channel = await _channelRepository.GetByIdAsync(channelId);
            if (channel == null)
                throw new ArgumentException($"Channel {channelId} not found");

            // Unlike GetCurrentBillingPeriodAsync, this loads every product of the channel, so
            // TotalProducts includes unpublished ones while ActiveProducts counts only published
            // ones.
            var products = await _productRepository.GetByChannelAsync(channelId);
            var activeProducts = products.Where(p => p.Status == ProductFeedProductStatus.Published).ToList();

            return new ProductFeedUsageTracking
            {
                ChannelId = channelId,
                TrackingDate = date,
                TotalProducts = products.Count,
                ActiveProducts = activeProducts.Count,
                ProductsSynced = channel.Statistics.TotalProductsPublished,
                ProductsUpdated = channel.Statistics.TotalProductsUpdated,
                ProductsRemoved = channel.Statistics.TotalProductsRemoved,
                TotalApiCalls = channel.Statistics.TotalApiCalls,
                SuccessfulApiCalls = channel.Statistics.SuccessfulApiCalls,
                FailedApiCalls = channel.Statistics.FailedApiCalls,
                EstimatedCharges = CalculateEstimatedCharges(channel, activeProducts.Count),
                UsageByOperation = new Dictionary<string, int>()
                {
                    ["publish"] = channel.Statistics.TotalProductsPublished,
                    ["update"] = channel.Statistics.TotalProductsUpdated,
                    ["remove"] = channel.Statistics.TotalProductsRemoved,
                    ["inventory_update"] = channel.Statistics.TotalInventoryUpdates,
                    ["price_update"] = channel.Statistics.TotalPriceUpdates
                }
            };
        }

        /// <summary>
        /// Validates the channel, computes the current month's figures, and records the calculation
        /// time on the channel. The computed amount is only logged, not stored. Any error,
        /// including the not-found ArgumentException, is logged and rethrown.
        /// </summary>
        public async Task CalculateBillingAsync(DbObjectId channelId, DateTime periodEnd)
        {
            _logger.LogInformation("Calculating billing for channel {ChannelId} for period ending {PeriodEnd}",
                channelId, periodEnd);

            try
            {
                var channel = await _channelRepository.GetByIdAsync(channelId);
                if (channel == null)
                    throw new ArgumentException($"Channel {channelId} not found");

                // Loads the channel a second time internally and applies the current month
                // regardless of the periodEnd argument, which is only used in the log message.
                var billingPeriod = await GetCurrentBillingPeriodAsync(channelId);

                // Update channel's last billing calculation time
                channel.LastBillingCalculationUtc = DateTime.UtcNow;
                // Saves the copy loaded in this method, so only the timestamp change from here is
                // persisted.
                await _channelRepository.UpdateAsync(channel);

                _logger.LogInformation("Billing calculation completed for channel {ChannelId}: ${FinalAmount}",
                    channelId, billingPeriod.FinalAmount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error calculating billing for channel {ChannelId}", channelId);
                throw;
            }
        }

        /// <summary>
        /// Same charge formula as GetCurrentBillingPeriodAsync without the discount step. With base
        /// rate 10, 100 included products, 130 active products and a rate of 0.25, it returns 10 +
        /// 30 × 0.25 = 17.50.
        /// </summary>
        private decimal CalculateEstimatedCharges(TorroZo.Common.Platform.ProductFeeds.ProductFeed channel, int activeProductCount)
        {
            var baseCharge = channel.BillingConfig.MonthlyBaseRate;
            var includedProducts = channel.BillingConfig.IncludedProductsInBaseRate;
            var billableProducts = Math.Max(0, activeProductCount - includedProducts);
            var productCharge = billableProducts * channel.BillingConfig.PerProductRate;

            return baseCharge + productCharge;
        }
    }
}
