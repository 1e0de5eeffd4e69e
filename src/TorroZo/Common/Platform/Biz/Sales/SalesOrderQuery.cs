namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>Which sales orders to find; each id that is set must match.</summary>
public class SalesOrderQuery
{
    public DbObjectId? CustomerId { get; set; }
    public DbObjectId MerchantId { get; set; }

    /// <summary>Free text: part of the order number or of the customer's name, ignoring case.</summary>
    public string? Search { get; set; }

    /// <summary>Part of the customer's name, ignoring case.</summary>
    public string? CustomerName { get; set; }

    /// <summary>Part of the email of the order's customer, ignoring case.</summary>
    public string? CustomerContactEmail { get; set; }

    /// <summary>Part of the phone number of the order's customer.</summary>
    public string? CustomerContactPhoneNumber { get; set; }

    public DbObjectId? SalesChannelId { get; set; }
    public DateTime? CreatedOnUtcFrom { get; set; }
    public DateTime? CreatedOnUtcTo { get; set; }

    /// <summary>The page, from 0; a page size of 0 or less returns every match.</summary>
    public int PageIndex { get; set; }
    public int PageSize { get; set; }

    /// <summary>A field of the order (any case, underscores ignored) and "asc" or "desc", e.g. "created_on_utc desc".</summary>
    public string? Sort { get; set; }
    public bool ExpectTotalCount { get; set; }

    /// <summary>When set, the order's status must be one of these.</summary>
    public List<OrderStatus>? OrderStatuses { get; set; }
}
