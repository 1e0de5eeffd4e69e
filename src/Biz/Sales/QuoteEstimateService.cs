/*
 * Builds quote responses in memory and keeps nothing between calls. Creating a quote works out
 * line totals, subtotal, a flat 10% tax and total from the request, while lookup and listing
 * return quotes filled from fixed values. Converting to an order reuses the lookup result and
 * marks it converted, so its output follows whatever GetQuoteByIdAsync returns. Every method
 * finishes synchronously.
 */
using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Services.Platform.Biz.Sales;

/// <summary>
/// Service for managing quotes/estimates.
/// </summary>
public class QuoteEstimateService
{
    public QuoteEstimateService(ILogger<QuoteEstimateService> logger)
    {
    }

    /// <summary>
    /// Discount is an amount taken once per line, not per unit, and a null Discount counts as 0:
    /// UnitPrice 10, Quantity 3, Discount 5 gives 25, so tax is 2.5 and total 27.5. With no items,
    /// subtotal, tax and total are all 0.
    /// </summary>
    public async Task<QuoteResponse> CreateQuoteAsync(CreateQuoteRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        await Task.CompletedTask;

        // Calculate totals
        var subtotal = request.Items.Sum(x => x.UnitPrice * x.Quantity - (x.Discount ?? 0));
        // Tax is charged on the subtotal after discounts, and LineTotal below uses the same
        // expression as the subtotal, so the line totals add up to Subtotal.
        var tax = subtotal * 0.10m; // 10% tax
        var total = subtotal + tax;

        // QuoteNumber is QT- followed by the 32 hyphen-free hex digits of a new GUID, so each call
        // yields a different number. CustomerName, ProductName and Sku are fixed strings, not
        // looked up.
        var quote = new QuoteResponse
        {
            Id = DbObjectId.NewId(),
            QuoteNumber = $"QT-{Guid.NewGuid():N}",
            CustomerId = new DbObjectId(request.CustomerId),
            CustomerName = "Sample Customer",
            Status = QuoteStatus.Draft,
            Items = request.Items.Select(x => new QuoteLineResponse
            {
                ProductId = new DbObjectId(x.ProductId),
                ProductName = "Product",
                Sku = "SKU-001",
                Quantity = x.Quantity,
                UnitPrice = x.UnitPrice,
                Discount = x.Discount ?? 0,
                LineTotal = x.UnitPrice * x.Quantity - (x.Discount ?? 0)
            }).ToList(),
            Subtotal = subtotal,
            Tax = tax,
            Total = total,
            ValidUntil = request.ValidUntil,
            Notes = request.Notes,
            CreatedOnUtc = DateTime.UtcNow
        };

        return quote;
    }

    /// <summary>
    /// Returns a new quote whatever the id: only Id comes from the argument, the other values are
    /// fixed and Items is not assigned. It never returns null, even though the signature allows it.
    /// </summary>
    public async Task<QuoteResponse?> GetQuoteByIdAsync(string id, DbObjectId merchantId)
    {
        await Task.CompletedTask;

        return new QuoteResponse
        {
            Id = new DbObjectId(id),
            QuoteNumber = "QT-20251008-1001",
            CustomerId = DbObjectId.NewId(),
            CustomerName = "Sample Customer",
            Status = QuoteStatus.Sent,
            Subtotal = 1000m,
            Tax = 100m,
            Total = 1100m,
            ValidUntil = DateTime.UtcNow.AddDays(30),
            CreatedOnUtc = DateTime.UtcNow.AddDays(-2)
        };
    }

    /// <summary>
    /// Total is the count of the one-element list built here, and the request does not change the
    /// result.
    /// </summary>
    public async Task<(List<QuoteResponse> Quotes, int Total)> ListQuotesAsync(ListQuotesRequest request, DbObjectId merchantId)
    {
        await Task.CompletedTask;

        var quotes = new List<QuoteResponse>
        {
            new()
            {
                Id = DbObjectId.NewId(),
                QuoteNumber = "QT-20251008-1001",
                CustomerId = DbObjectId.NewId(),
                CustomerName = "Customer A",
                Status = QuoteStatus.Sent,
                Total = 1100m,
                ValidUntil = DateTime.UtcNow.AddDays(30),
                CreatedOnUtc = DateTime.UtcNow.AddDays(-2)
            }
        };

        return (quotes, quotes.Count);
    }

    /// <summary>
    /// Sets the converted status, a fresh OrderId and the conversion time on the object
    /// GetQuoteByIdAsync returned, and passes a null lookup result straight back as null.
    /// </summary>
    public async Task<QuoteResponse?> ConvertQuoteToOrderAsync(string id, ConvertQuoteToOrderRequest request, DbObjectId merchantId)
    {
        var quote = await GetQuoteByIdAsync(id, merchantId);
        if (quote != null)
        {
            quote.Status = QuoteStatus.Converted;
            quote.OrderId = DbObjectId.NewId();
            quote.ConvertedToOrderOnUtc = DateTime.UtcNow;
        }
        return quote;
    }
}
