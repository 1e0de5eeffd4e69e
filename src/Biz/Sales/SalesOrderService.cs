/*
 * Handles a merchant's sales orders and keeps product stock in step with their lifecycle through
 * ProductStockService. Creating an order checks that the customer exists and belongs to the
 * merchant, takes a new order number and stores the order as Draft. It then reserves stock for the
 * items, deleting the order again if reservation throws InvalidOperationException.
 * UpdateStatusAsync commits reserved stock on the move to Confirmed and releases it on the move to
 * Cancelled. DeleteAsync refuses Confirmed orders and releases stock only for drafts. Searching
 * turns request parameters into a repository query with one-based pages and a lowercased sort
 * string.
 */
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Biz.Sales;
using TorroZo.Services.Platform.Accounts;
using TorroZo.Services.Platform.Biz.Inventory;

namespace TorroZo.Services.Platform.Biz.Sales;

/// <summary>
/// Each lookup of an existing order passes the merchant id to the repository together with the
/// order id.
/// </summary>
public class SalesOrderService : IOEliteService
{
    private SalesOrderRepository _repository;
    private CustomerRepository _customerRepository;
    private NumberGenerationService _numberGenerationService;
    /// <summary>
    /// The stock service is called only from CreateAsync, UpdateStatusAsync and DeleteAsync, and
    /// only for orders with at least one item.
    /// </summary>
    private ProductStockService _stockService;

    public SalesOrderService(
        SalesOrderRepository repository,
        CustomerRepository customerRepository,
        NumberGenerationService numberGenerationService,
        ProductStockService stockService)
    {
        _repository = repository;
        _customerRepository = customerRepository;
        _numberGenerationService = numberGenerationService;
        _stockService = stockService;
    }

    public async Task<SalesOrderCollection> SearchOrdersAsync(SalesOrderSearchParams searchParams, DbObjectId merchantId)
    {
        // Page is one-based in the parameters and zero-based in the query, so Page 1 maps to
        // PageIndex 0. ExpectTotalCount is always set to true for searches.
        var query = new SalesOrderQuery
        {
            MerchantId = merchantId,
            Search = searchParams.Search,
            CustomerId = searchParams.CustomerId,
            CustomerName = searchParams.CustomerName,
            CustomerContactEmail = searchParams.CustomerContactEmail,
            CustomerContactPhoneNumber = searchParams.CustomerContactPhoneNumber,
            SalesChannelId = searchParams.SalesChannelId,
            CreatedOnUtcFrom = searchParams.StartDate,
            CreatedOnUtcTo = searchParams.EndDate,
            PageIndex = searchParams.Page - 1,
            PageSize = searchParams.PageSize,
            Sort = BuildSortString(searchParams.SortBy, searchParams.SortOrder),
            ExpectTotalCount = true
        };

        // Add status filter if provided
        if (searchParams.Status.HasValue)
        {
            // The parameters allow filtering on a single status, wrapped in the list the query
            // takes.
            query.OrderStatuses = new List<OrderStatus> { searchParams.Status.Value };
        }

        return await _repository.SearchAsync(query);
    }

    private static string BuildSortString(string? sortBy, string? sortOrder)
    {
        // With no sort field the default is created_on_utc descending.
        if (string.IsNullOrEmpty(sortBy))
            return "created_on_utc desc";

        // Any order other than asc, in any letter case and including null, falls back to desc.
        // SortBy CreatedOnUtc with SortOrder ASC gives createdonutc asc, and with SortOrder null
        // it gives createdonutc desc.
        var order = sortOrder?.ToLower() == "asc" ? "asc" : "desc";
        return $"{sortBy.ToLower()} {order}";
    }

    /// <summary>
    /// Both lookups pass straight through to the repository with the merchant id attached.
    /// </summary>
    public async Task<SalesOrder?> GetByIdAsync(DbObjectId orderId, DbObjectId merchantId)
    {
        return await _repository.GetByIdAsync(orderId, merchantId);
    }

    public async Task<SalesOrder?> GetByOrderNumberAsync(string orderNumber, DbObjectId merchantId)
    {
        return await _repository.GetByOrderNumberAsync(orderNumber, merchantId);
    }

    public async Task<SalesOrder> CreateAsync(CreateSalesOrderDto createDto, DbObjectId merchantId)
    {
        // Validate customer exists
        var customer = await _customerRepository.GetByIdAsync(createDto.CustomerId);
        // Both customer checks throw InvalidOperationException before any order number is
        // generated or anything is stored.
        if (customer == null)
        {
            throw new InvalidOperationException($"Customer not found: {createDto.CustomerId}");
        }

        // Validate customer belongs to merchant
        if (customer.OwnerMerchantId != merchantId)
        {
            throw new InvalidOperationException("Customer does not belong to merchant");
        }

        // Generate order number
        var orderNumber = await _numberGenerationService.GenerateSalesOrderNumberAsync(merchantId);

        // Create order
        var order = new SalesOrder
        {
            OrderNumber = orderNumber,
            OwnerMerchantId = merchantId,
            CustomerId = createDto.CustomerId,
            CustomerName = customer.Name,
            SalesChannelId = createDto.SalesChannelId,
            OrderStatus = OrderStatus.Draft,
            BillingAddress = createDto.BillingAddress,
            ShippingAddress = createDto.ShippingAddress,
            Currency = createDto.Currency,
            Items = createDto.Items?.Select(item => new SalesOrderItem
            {
                Id = DbObjectId.NewId(),
                ProductId = item.ProductId,
                ProductVariantId = item.ProductVariantId,
                ProductName = item.ProductName,
                ProductVariantName = item.ProductVariantName,
                Quantity = item.Quantity,
                UnitPriceExclTax = item.UnitPriceExclTax,
                UnitPriceTax = item.UnitPriceTax,
                LineTotalExclTax = item.LineTotalExclTax,
                LineTotalTax = item.LineTotalTax,
                DiscountExclTax = item.DiscountExclTax,
                DiscountTax = item.DiscountTax,
                TaxRate = item.TaxRate
            }).ToList(),
            ItemsSubtotalExclTax = createDto.ItemsSubtotalExclTax,
            ItemsSubtotalTax = createDto.ItemsSubtotalTax,
            ShippingCostExclTax = createDto.ShippingCostExclTax,
            ShippingCostTax = createDto.ShippingCostTax,
            OrderTotalExclTax = createDto.OrderTotalExclTax,
            OrderTotalTax = createDto.OrderTotalTax,
            ShippingMethodId = createDto.ShippingMethodId,
            PaymentMethod = createDto.PaymentMethod
        };

        // The order is saved as Draft before stock is touched, so the reservation can use its
        // stored id. Each item got a fresh id above, and the order totals are copied from the
        // request as given, not recomputed from the items.
        var createdOrder = await _repository.CreateAsync(order);

        // A null result aborts before any stock is reserved.
        if (createdOrder == null)
            throw new InvalidOperationException("Failed to create sales order");

        // Reserve inventory for all items
        if (createdOrder.Items != null && createdOrder.Items.Count > 0)
        {
            // Reservation runs only when the stored order has items. An order created with a null
            // or empty item list is returned without reserving.
            try
            {
                await _stockService.ReserveStockAsync(createdOrder.Id, createdOrder.Items, merchantId);
            }
            catch (InvalidOperationException ex)
            {
                // If stock reservation fails, delete the order to maintain consistency
                await _repository.DeleteAsync(createdOrder.Id, merchantId);
                // The new exception keeps the reservation error's message but not the original
                // exception. Exceptions of other types skip the delete and propagate unchanged.
                throw new InvalidOperationException($"Cannot create order: {ex.Message}");
            }
        }

        return createdOrder;
    }

    /// <summary>
    /// Only supplied values are applied: null fields leave the stored values, while empty strings
    /// overwrite them. A status changed here is saved without calling the stock service, unlike in
    /// UpdateStatusAsync.
    /// </summary>
    public async Task<SalesOrder?> UpdateAsync(DbObjectId orderId, UpdateSalesOrderDto updateDto, DbObjectId merchantId)
    {
        var order = await _repository.GetByIdAsync(orderId, merchantId);
        if (order == null)
        {
            return null;
        }

        // Update properties if provided
        if (updateDto.OrderStatus.HasValue)
        {
            order.OrderStatus = updateDto.OrderStatus.Value;
        }

        if (updateDto.FulfillmentStatus.HasValue)
        {
            order.FulfillmentStatus = updateDto.FulfillmentStatus.Value;
        }

        if (updateDto.PaymentStatus.HasValue)
        {
            order.PaymentStatus = updateDto.PaymentStatus.Value;
        }

        if (updateDto.ShippingTrackingNumber != null)
        {
            order.ShippingTrackingNumber = updateDto.ShippingTrackingNumber;
        }

        if (updateDto.ShippingNotes != null)
        {
            order.ShippingNotes = updateDto.ShippingNotes;
        }

        return await _repository.UpdateAsync(order);
    }

    public async Task<SalesOrder?> UpdateStatusAsync(DbObjectId orderId, DbObjectId merchantId, OrderStatus newStatus)
    {
        var order = await _repository.GetByIdAsync(orderId, merchantId);
        if (order == null)
        {
            return null;
        }

        // The old status is read before the update so that stock actions fire only on a real
        // transition. Draft to Confirmed commits, while Confirmed to Confirmed does nothing.
        var oldStatus = order.OrderStatus;

        // Update the order status
        var updatedOrder = await _repository.UpdateStatusAsync(orderId, merchantId, newStatus);

        // If the repository returns null, no stock operation runs.
        if (updatedOrder == null)
        {
            return null;
        }

        // Handle stock operations based on order status changes
        if (updatedOrder.Items != null && updatedOrder.Items.Count > 0)
        {
            // When order is confirmed: commit reserved stock, reduce physical stock
            if (newStatus == OrderStatus.Confirmed && oldStatus != OrderStatus.Confirmed)
            {
                // Stock actions use the item list of the order as returned by the status update.
                await _stockService.CommitStockAsync(orderId, updatedOrder.Items, merchantId);
            }
            // When order is cancelled: release reserved stock
            else if (newStatus == OrderStatus.Cancelled && oldStatus != OrderStatus.Cancelled)
            {
                // Any other old status, Draft included, triggers the release when moving to
                // Cancelled.
                await _stockService.ReleaseStockAsync(orderId, updatedOrder.Items, merchantId);
            }
        }

        return updatedOrder;
    }

    public async Task<bool> DeleteAsync(DbObjectId orderId, DbObjectId merchantId)
    {
        // An order the repository does not return for this merchant gives false rather than an
        // exception.
        var order = await _repository.GetByIdAsync(orderId, merchantId);
        if (order == null)
        {
            return false;
        }

        // Orders whose stock has been committed cannot be deleted
        if (order.OrderStatus == OrderStatus.Confirmed)
        {
            // Only Confirmed is refused here; Draft, Cancelled and any other status go on to
            // deletion.
            throw new InvalidOperationException("Cannot delete shipped or delivered orders");
        }

        // The order was loaded before deletion, so its status and items are still available for
        // the release afterwards.
        var deleted = await _repository.DeleteAsync(orderId, merchantId);

        // Only a draft still holds the reservation made at creation; confirming commits it and
        // cancelling releases it.
        if (deleted && order.OrderStatus == OrderStatus.Draft && order.Items != null && order.Items.Count > 0)
        {
            // Release runs only after the repository reports success, so a failed delete keeps the
            // reservation.
            await _stockService.ReleaseStockAsync(orderId, order.Items, merchantId);
        }

        return deleted;
    }
}

/// <summary>
/// The defaults give page 1 of 20, newest first, and BuildSortString turns the default sort into
/// createdonutc desc.
/// </summary>
public class SalesOrderSearchParams
{
    public string? Search { get; set; }
    public OrderStatus? Status { get; set; }
    public DbObjectId? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerContactEmail { get; set; }
    public string? CustomerContactPhoneNumber { get; set; }
    public DbObjectId? SalesChannelId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// Page is one-based, and the service subtracts 1 before querying, so 0 or less becomes a
    /// negative page index.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? SortBy { get; set; } = "CreatedOnUtc";
    public string? SortOrder { get; set; } = "desc";
}

/// <summary>
/// CreateAsync throws unless the customer exists and belongs to the calling merchant. The totals
/// are stored as sent, with no check against the items.
/// </summary>
public class CreateSalesOrderDto
{
    public DbObjectId CustomerId { get; set; }
    public DbObjectId? SalesChannelId { get; set; }
    public TorroZo.Common.Platform.Directory.Address? BillingAddress { get; set; }
    public TorroZo.Common.Platform.Directory.Address? ShippingAddress { get; set; }
    public TorroZo.Common.Platform.Directory.Currency? Currency { get; set; }
    public List<CreateSalesOrderItemDto>? Items { get; set; }
    public decimal ItemsSubtotalExclTax { get; set; }
    public decimal ItemsSubtotalTax { get; set; }
    public decimal ShippingCostExclTax { get; set; }
    public decimal ShippingCostTax { get; set; }
    public decimal OrderTotalExclTax { get; set; }
    public decimal OrderTotalTax { get; set; }
    public DbObjectId? ShippingMethodId { get; set; }
    public TorroZo.Common.Platform.Payments.PaymentMethod? PaymentMethod { get; set; }
}

public class CreateSalesOrderItemDto
{
    public DbObjectId? ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductVariantName { get; set; }
    /// <summary>
    /// Quantity is a decimal, so fractional quantities pass through to the order item as given.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPriceExclTax { get; set; }
    public decimal UnitPriceTax { get; set; }
    public decimal LineTotalExclTax { get; set; }
    public decimal LineTotalTax { get; set; }
    public decimal DiscountExclTax { get; set; }
    public decimal DiscountTax { get; set; }
    public decimal TaxRate { get; set; }
}

/// <summary>
/// Every field is optional, and UpdateAsync applies only those that are non-null.
/// </summary>
public class UpdateSalesOrderDto
{
    public OrderStatus? OrderStatus { get; set; }
    public TorroZo.Common.Platform.Biz.Shipping.ShippingFulfillmentStatus? FulfillmentStatus { get; set; }
    public TorroZo.Common.Platform.Payments.PaymentStatus? PaymentStatus { get; set; }
    public string? ShippingTrackingNumber { get; set; }
    public string? ShippingNotes { get; set; }
}
