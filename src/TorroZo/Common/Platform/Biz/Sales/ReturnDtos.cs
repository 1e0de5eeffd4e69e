namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>Where a return (RMA) stands; the values rise in tens.</summary>
public enum ReturnStatus
{
    Requested = 0,
    Approved = 10,
    Rejected = 20,
    InTransit = 30,
    Received = 40,
    Inspected = 50,
    Refunded = 60,
    Closed = 70
}

/// <summary>Why a customer returns goods; the values rise in tens.</summary>
public enum ReturnReason
{
    Damaged = 0,
    Defective = 10,
    WrongItem = 20,
    NotAsDescribed = 30,
    ChangedMind = 40,
    WrongSize = 50,
    ArrivedLate = 60,
    Other = 70
}

/// <summary>The state a returned item comes back in.</summary>
public enum ReturnItemCondition
{
    New,
    Opened,
    Used,
    Damaged
}

/// <summary>Where the refund of a return stands.</summary>
public enum RefundStatus
{
    Pending,
    Completed,
    Failed
}

/// <summary>How a refund is paid.</summary>
public enum RefundMethod
{
    OriginalPayment,
    StoreCredit,
    BankTransfer
}

/// <summary>A return a customer asks for.</summary>
public class CreateReturnRequest
{
    public string OrderId { get; set; } = string.Empty;
    public List<ReturnItemRequest> Items { get; set; } = [];
    public ReturnReason Reason { get; set; }
    public string? CustomerNotes { get; set; }
}

/// <summary>One item to return.</summary>
public class ReturnItemRequest
{
    public int Quantity { get; set; }
    public ReturnItemCondition Condition { get; set; }
}

/// <summary>A return (RMA) with its refund.</summary>
public class ReturnResponse
{
    public DbObjectId Id { get; set; }
    public string RmaNumber { get; set; } = string.Empty;
    public DbObjectId OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public ReturnStatus Status { get; set; }
    public List<ReturnItemResponse> Items { get; set; } = [];
    public ReturnReason Reason { get; set; }
    public string? CustomerNotes { get; set; }
    public string? InternalNotes { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ProcessedOnUtc { get; set; }
    public RefundStatus RefundStatus { get; set; }
    public decimal RefundAmount { get; set; }
    public string? RefundMethod { get; set; }
}

/// <summary>One returned item and what it refunds.</summary>
public class ReturnItemResponse
{
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public ReturnItemCondition Condition { get; set; }
    public decimal RefundAmount { get; set; }
    public bool RestockToInventory { get; set; }
}

/// <summary>A page of returns.</summary>
public class ListReturnsRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>The merchant's decision on a return.</summary>
public class ApproveReturnRequest
{
    public bool Approved { get; set; }
    public List<ApproveReturnItemRequest>? Items { get; set; }
    public string? Notes { get; set; }
}

/// <summary>How much of an item is accepted back, and its refund.</summary>
public class ApproveReturnItemRequest
{
    public int ApprovedQuantity { get; set; }
    public decimal RefundAmount { get; set; }
}

/// <summary>The refund to pay for a return.</summary>
public class ProcessRefundRequest
{
    public decimal RefundAmount { get; set; }
    public RefundMethod Method { get; set; }
    public string? Notes { get; set; }
}
