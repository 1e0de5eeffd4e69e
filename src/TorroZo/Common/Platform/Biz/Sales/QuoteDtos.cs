namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>Where a quote stands.</summary>
public enum QuoteStatus
{
    Draft,
    Sent,
    Accepted,
    Converted,
    Expired
}

/// <summary>A quote to create for a customer.</summary>
public class CreateQuoteRequest
{
    public string CustomerId { get; set; } = string.Empty;
    public List<QuoteLineRequest> Items { get; set; } = [];
    public DateTime ValidUntil { get; set; }
    public string? Notes { get; set; }
}

/// <summary>One product line of a quote to create; the discount comes off the whole line.</summary>
public class QuoteLineRequest
{
    public string ProductId { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal? Discount { get; set; }
}

/// <summary>A quote with its totals.</summary>
public class QuoteResponse
{
    public DbObjectId Id { get; set; }
    public string QuoteNumber { get; set; } = string.Empty;
    public DbObjectId CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public QuoteStatus Status { get; set; }
    public List<QuoteLineResponse> Items { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public DateTime ValidUntil { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DbObjectId? OrderId { get; set; }
    public DateTime? ConvertedToOrderOnUtc { get; set; }
}

/// <summary>One product line of a quote.</summary>
public class QuoteLineResponse
{
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>Which quotes to list.</summary>
public class ListQuotesRequest
{
}

/// <summary>A request to turn a quote into an order.</summary>
public class ConvertQuoteToOrderRequest
{
}
