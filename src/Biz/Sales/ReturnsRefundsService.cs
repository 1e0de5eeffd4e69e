/*
 * Builds return and refund responses in memory, one new ReturnResponse per call, from request
 * values, freshly generated ids, tick-derived order and SKU numbers and fixed fields. Each method
 * writes one information log line through the injected logger, which is the only state, so calls
 * can come in any order and no call sees another's result. Status follows the request: creation
 * yields Requested, approval Approved or Rejected from the request flag, and refund processing
 * Refunded with a completed refund. Every method awaits an already completed task and so finishes
 * synchronously.
 */
using TorroZo.Common.Platform.Biz.Sales;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Biz.Sales;

/// <summary>
/// Service for managing returns, RMAs, and refunds.
/// </summary>
public class ReturnsRefundsService
{
    /// <summary>
    /// Used by every method for a single information-level log entry.
    /// </summary>
    private readonly ILogger<ReturnsRefundsService> _logger;

    public ReturnsRefundsService(ILogger<ReturnsRefundsService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Create a new return request (RMA).
    /// </summary>
    public async Task<ReturnResponse> CreateReturnAsync(CreateReturnRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        _logger.LogInformation("Creating return request for order {OrderId}", request.OrderId);

        // ProductId is a fresh id per item rather than one taken from the request. Each item's
        // RefundAmount is 29.99 times its quantity, so quantity 2 gives 59.98. RestockToInventory
        // is true only when the item's Condition is New.
        var returnRequest = new ReturnResponse
        {
            Id = DbObjectId.NewId(),
            RmaNumber = $"RMA-{Guid.NewGuid():N}",
            OrderId = new DbObjectId(request.OrderId),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = ReturnStatus.Requested,
            Items = request.Items.Select(item => new ReturnItemResponse
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Sample Product",
                Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                Quantity = item.Quantity,
                Condition = item.Condition,
                RefundAmount = 29.99m * item.Quantity,
                RestockToInventory = item.Condition == ReturnItemCondition.New
            }).ToList(),
            Reason = request.Reason,
            CustomerNotes = request.CustomerNotes,
            CreatedOnUtc = DateTime.UtcNow,
            RefundStatus = RefundStatus.Pending
        };

        // Awaiting a completed task continues at once, so the returned task is already complete.
        await Task.CompletedTask;
        return returnRequest;
    }

    /// <summary>
    /// Get return details by ID.
    /// </summary>
    public async Task<ReturnResponse?> GetReturnByIdAsync(DbObjectId returnId, DbObjectId merchantId)
    {
        _logger.LogInformation("Retrieving return {ReturnId}", returnId);

        // Only Id comes from the argument. RmaNumber and OrderNumber are derived from the clock,
        // so two calls for the same id give different numbers, while Items stays empty and
        // RefundAmount is fixed at 89.97.
        var returnRequest = new ReturnResponse
        {
            Id = returnId,
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = ReturnStatus.Requested,
            Items = new List<ReturnItemResponse>(),
            Reason = ReturnReason.Damaged,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-2),
            RefundStatus = RefundStatus.Pending,
            RefundAmount = 89.97m
        };

        await Task.CompletedTask;
        return returnRequest;
    }

    /// <summary>
    /// List all returns with filtering.
    /// </summary>
    public async Task<(List<ReturnResponse> Returns, int Total)> ListReturnsAsync(ListReturnsRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Listing returns - Page: {Page}, PageSize: {PageSize}", request.Page, request.PageSize);

        var total = 250;
        // Clamping caps the page at the 250 total and turns a negative PageSize into an empty
        // page: 300 gives 250 items, -5 gives none.
        var pageSize = Math.Clamp(request.PageSize, 0, total);

        // Status and Reason are cast from i % 8 * 10, cycling 10, 20 up to 70 and then 0 at i = 8.
        // RefundAmount is 29.99 times 1 to 5, so i = 4 gives 149.95. CreatedOnUtc is i days back,
        // so the list runs newest first, and even i gets a completed refund.
        var returns = Enumerable.Range(1, pageSize).Select(i => new ReturnResponse
        {
            Id = DbObjectId.NewId(),
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{i:D4}",
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = (ReturnStatus)(i % 8 * 10),
            Items = new List<ReturnItemResponse>(),
            Reason = (ReturnReason)(i % 8 * 10),
            CreatedOnUtc = DateTime.UtcNow.AddDays(-i),
            RefundAmount = 29.99m * (i % 5 + 1),
            RefundStatus = i % 2 == 0 ? RefundStatus.Completed : RefundStatus.Pending
        }).ToList();

        await Task.CompletedTask;
        // The total stays 250 whatever page size was asked for.
        return (returns, total);
    }

    /// <summary>
    /// Approve or reject a return request.
    /// </summary>
    public async Task<ReturnResponse?> ApproveReturnAsync(DbObjectId returnId, ApproveReturnRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        _logger.LogInformation("Approving/rejecting return {ReturnId}: {Approved}", returnId, request.Approved);

        // With null Items, the item list is empty and RefundAmount is 0. Otherwise RefundAmount is
        // the sum of the per-item amounts, so 10 and 15.5 give 25.5. Every item is set to
        // Condition New with restocking on, whatever the request says.
        var returnRequest = new ReturnResponse
        {
            Id = returnId,
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = request.Approved ? ReturnStatus.Approved : ReturnStatus.Rejected,
            Items = request.Items?.Select(item => new ReturnItemResponse
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Sample Product",
                Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                Quantity = item.ApprovedQuantity,
                Condition = ReturnItemCondition.New,
                RefundAmount = item.RefundAmount,
                RestockToInventory = true
            }).ToList() ?? new(),
            Reason = ReturnReason.Damaged,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-2),
            InternalNotes = request.Notes,
            RefundAmount = request.Items?.Sum(i => i.RefundAmount) ?? 0,
            RefundStatus = RefundStatus.Pending
        };

        await Task.CompletedTask;
        return returnRequest;
    }

    /// <summary>
    /// Process refund for approved return.
    /// </summary>
    public async Task<ReturnResponse?> ProcessRefundAsync(DbObjectId returnId, ProcessRefundRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        _logger.LogInformation("Processing refund {Amount} for return {ReturnId}", request.RefundAmount, returnId);

        // The refund amount is copied from the request unchanged, RefundMethod holds the name of
        // the Method value from ToString, and ProcessedOnUtc is the current time, with
        // CreatedOnUtc five days earlier.
        var returnRequest = new ReturnResponse
        {
            Id = returnId,
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = ReturnStatus.Refunded,
            Items = new List<ReturnItemResponse>(),
            Reason = ReturnReason.Damaged,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-5),
            ProcessedOnUtc = DateTime.UtcNow,
            RefundAmount = request.RefundAmount,
            RefundStatus = RefundStatus.Completed,
            RefundMethod = request.Method.ToString(),
            InternalNotes = request.Notes
        };

        await Task.CompletedTask;
        return returnRequest;
    }
}
