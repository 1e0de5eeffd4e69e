/*
 * Builds marketing budget responses in memory and touches no storage. CreateBudgetAsync turns the
 * request into a new budget with nothing spent, ListBudgetsAsync returns one fixed budget as a
 * single page, and GetBudgetForecastAsync projects spend linearly from fixed figures. The methods
 * share no state, so they can be called in any order.
 */
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Services.Platform.Biz.Marketing;

/// <summary>
/// Service for managing marketing budgets and allocations
/// </summary>
public class BudgetService : IOEliteService
{
    /// <summary>
    /// Create a new marketing budget
    /// </summary>
    public async Task<BudgetResponse> CreateBudgetAsync(
        DbObjectId merchantId,
        CreateBudgetRequest request)
    {
        // Finishes synchronously; the await only satisfies the async signature, so the returned
        // task is already complete.
        await Task.CompletedTask;

        // A new budget starts with zero spent and the whole TotalBudget remaining, and a null
        // Allocations list becomes an empty collection so callers can enumerate it without a null
        // check.
        return new BudgetResponse
        {
            Id = DbObjectId.NewId().ToString(),
            BudgetName = request.BudgetName,
            Period = request.Period,
            TotalBudget = request.TotalBudget,
            SpentAmount = 0,
            RemainingAmount = request.TotalBudget,
            UtilizationPercentage = 0,
            PeriodStart = request.PeriodStart,
            PeriodEnd = request.PeriodEnd,
            Allocations = request.Allocations ?? [],
            AlertThreshold = request.AlertThreshold,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// List marketing budgets with optional filters
    /// </summary>
    public async Task<PagedBudgetsResult> ListBudgetsAsync(
        DbObjectId merchantId,
        ListBudgetsRequest request)
    {
        await Task.CompletedTask;

        // Page and PageSize echo the request, but Items always holds the one budget and TotalCount
        // is 1, whatever page is asked for.
        return new PagedBudgetsResult
        {
            Items =
            [
                new()
                {
                    // UtilizationPercentage is a fraction, not a percent: 32000 / 50000 = 0.64,
                    // and 50000 - 32000 leaves 18000.
                    Id = "1",
                    BudgetName = "Q1 2025 Marketing",
                    Period = "quarterly",
                    TotalBudget = 50000,
                    SpentAmount = 32000,
                    RemainingAmount = 18000,
                    UtilizationPercentage = 0.64m,
                    PeriodStart = DateTime.Parse("2025-01-01"),
                    PeriodEnd = DateTime.Parse("2025-03-31"),
                    IsActive = true,
                    CreatedOnUtc = DateTime.UtcNow.AddMonths(-2)
                }
            ],
            TotalCount = 1,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    /// <summary>
    /// Get budget forecasting
    /// </summary>
    public async Task<BudgetForecastResponse> GetBudgetForecastAsync(
        DbObjectId merchantId,
        BudgetForecastRequest request)
    {
        await Task.CompletedTask;

        // Mock forecasting calculation
        var currentSpend = 32000m;
        var totalBudget = 50000m;
        var dailyBurnRate = 800m;
        // Linear projection: with ForecastDays = 30, spend is 32000 + 800 * 30 = 56000.
        var projectedSpend = currentSpend + (dailyBurnRate * request.ForecastDays);
        // The decimal result is truncated by the int cast: (50000 - 32000) / 800 = 22.5 becomes
        // 22. ForecastDays plays no part in it.
        var daysUntilDepletion = (int)((totalBudget - currentSpend) / dailyBurnRate);
        // Break-even is 22.5 days, so 22 days projects 49600 and gives false, while 23 days
        // projects 50400 and gives true.
        var willExceedBudget = projectedSpend > totalBudget;

        // BudgetId falls back to "1" when the request has none. ProjectedRemaining goes negative
        // once the projection passes the total, for example -6000 at 30 days. ForecastData has one
        // point per day from 1 to ForecastDays, so 0 yields an empty list and a negative count
        // makes Enumerable.Range throw.
        return new BudgetForecastResponse
        {
            BudgetId = request.BudgetId ?? "1",
            BudgetName = "Q1 2025 Marketing",
            CurrentSpend = currentSpend,
            TotalBudget = totalBudget,
            ProjectedSpend = projectedSpend,
            ProjectedRemaining = totalBudget - projectedSpend,
            DailyBurnRate = dailyBurnRate,
            DaysUntilDepletion = daysUntilDepletion,
            WillExceedBudget = willExceedBudget,
            ForecastData = Enumerable.Range(1, request.ForecastDays)
                .Select(day => new ForecastDataPoint
                {
                    Date = DateTime.UtcNow.AddDays(day),
                    ProjectedSpend = currentSpend + (dailyBurnRate * day),
                    ProjectedRemaining = totalBudget - (currentSpend + (dailyBurnRate * day))
                })
                .ToList()
        };
    }
}
