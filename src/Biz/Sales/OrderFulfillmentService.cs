/*
 * Builds fulfillment, tracking and pick-list responses in memory from the request plus generated
 * or fixed values, without reading or writing any store. Each method logs its key identifiers,
 * fills one response object and returns it. Only the logger is shared, so calls may come in any
 * order. Every order number is "ORD-" plus the UTC date as yyyyMMdd plus the tick count modulo
 * 10000, so two calls for the same fulfillment id can return different order numbers.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Services.Platform.Biz.Sales
{
    public class OrderFulfillmentService
    {
        private readonly ILogger<OrderFulfillmentService> _logger;

        public OrderFulfillmentService(ILogger<OrderFulfillmentService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Each requested line keeps ordered = fulfilled + remaining, with remaining fixed at 2, so
        /// asking to fulfill 3 reports 5 ordered, 3 fulfilled and 2 remaining; each line also gets
        /// a newly generated product id.
        /// </summary>
        public async Task<FulfillmentResponse> CreateFulfillmentAsync(CreateFulfillmentRequest request, DbObjectId merchantId, DbObjectId userId)
        {
            _logger.LogInformation("Creating fulfillment for order {OrderId}", request.OrderId);

            // The order-number suffix lies in 0 to 9999 and is not zero-padded, so ticks ending in
            // 0042 give "-42". WarehouseId stays null when the request's warehouse id is null or
            // empty, while WarehouseName is fixed either way.
            var fulfillment = new FulfillmentResponse
            {
                Id = DbObjectId.NewId(),
                OrderId = new DbObjectId(request.OrderId),
                OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
                Status = FulfillmentStatus.Pending,
                Items = request.Items.Select(item => new FulfillmentLineResponse
                {
                    LineItemId = new DbObjectId(item.OrderLineItemId),
                    ProductId = DbObjectId.NewId(),
                    ProductName = "Sample Product",
                    Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                    QuantityOrdered = item.QuantityToFulfill + 2,
                    QuantityFulfilled = item.QuantityToFulfill,
                    QuantityRemaining = 2,
                    LocationId = item.LocationId
                }).ToList(),
                WarehouseId = string.IsNullOrEmpty(request.WarehouseId) ? null : new DbObjectId(request.WarehouseId),
                WarehouseName = "Main Warehouse",
                CreatedOnUtc = DateTime.UtcNow,
                Notes = request.Notes
            };

            // Awaiting an already completed task returns at once, so the method runs synchronously
            // and hands back a finished task.
            await Task.CompletedTask;
            return fulfillment;
        }

        /// <summary>
        /// Only Id comes from the argument; the status is Processing, the item list is empty and
        /// the creation time is two hours before now.
        /// </summary>
        public async Task<FulfillmentResponse> GetFulfillmentByIdAsync(DbObjectId fulfillmentId, DbObjectId merchantId)
        {
            _logger.LogInformation("Retrieving fulfillment {FulfillmentId}", fulfillmentId);

            var fulfillment = new FulfillmentResponse
            {
                Id = fulfillmentId,
                OrderId = DbObjectId.NewId(),
                OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
                Status = FulfillmentStatus.Processing,
                Items = new List<FulfillmentLineResponse>(),
                CreatedOnUtc = DateTime.UtcNow.AddHours(-2),
                WarehouseName = "Main Warehouse"
            };

            await Task.CompletedTask;
            return fulfillment;
        }

        /// <summary>
        /// Yields exactly request.PageSize entries whatever Page is and always reports 100 in
        /// total; a PageSize of 0 gives an empty list, and a negative one makes Enumerable.Range
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public async Task<(List<FulfillmentResponse> fulfillments, int totalCount)> ListFulfillmentsAsync(ListFulfillmentsRequest request, DbObjectId merchantId)
        {
            _logger.LogInformation("Listing fulfillments - Page: {Page}, PageSize: {PageSize}", request.Page, request.PageSize);

            // Entry i gets the status value (i % 10) * 10, so i = 1 gives 10, i = 9 gives 90 and i
            // = 10 wraps to 0. The warehouse suffix cycles 2, 3, 1 for i = 1, 2, 3, and the
            // creation time falls i days back, so the list runs newest first.
            var fulfillments = Enumerable.Range(1, request.PageSize).Select(i => new FulfillmentResponse
            {
                Id = DbObjectId.NewId(),
                OrderId = DbObjectId.NewId(),
                OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
                Status = (FulfillmentStatus)(i % 10 * 10),
                Items = new List<FulfillmentLineResponse>(),
                CreatedOnUtc = DateTime.UtcNow.AddDays(-i),
                WarehouseName = $"Warehouse {i % 3 + 1}"
            }).ToList();

            await Task.CompletedTask;
            return (fulfillments, 100);
        }

        /// <summary>
        /// Stage times are set by comparing numeric enum values. A status at or above Picked gets
        /// PickedOnUtc two hours ago, at or above Packed gets PackedOnUtc one hour ago, and at or
        /// above Shipped gets ShippedOnUtc now; each lower stage leaves its time null.
        /// </summary>
        public async Task<FulfillmentResponse> UpdateFulfillmentStatusAsync(DbObjectId fulfillmentId, UpdateFulfillmentStatusRequest request, DbObjectId merchantId, DbObjectId userId)
        {
            _logger.LogInformation("Updating fulfillment {FulfillmentId} status to {Status}", fulfillmentId, request.Status);

            var fulfillment = new FulfillmentResponse
            {
                Id = fulfillmentId,
                OrderId = DbObjectId.NewId(),
                OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
                Status = request.Status,
                Items = new List<FulfillmentLineResponse>(),
                CreatedOnUtc = DateTime.UtcNow.AddHours(-3),
                PickedOnUtc = request.Status >= FulfillmentStatus.Picked ? DateTime.UtcNow.AddHours(-2) : null,
                PackedOnUtc = request.Status >= FulfillmentStatus.Packed ? DateTime.UtcNow.AddHours(-1) : null,
                ShippedOnUtc = request.Status >= FulfillmentStatus.Shipped ? DateTime.UtcNow : null,
                Notes = request.Notes
            };

            await Task.CompletedTask;
            return fulfillment;
        }

        /// <summary>
        /// Always reports Shipped with ShippedOnUtc set to now, whatever tracking number and
        /// carrier are copied in.
        /// </summary>
        public async Task<FulfillmentResponse> AddTrackingInfoAsync(DbObjectId fulfillmentId, AddTrackingInfoRequest request, DbObjectId merchantId, DbObjectId userId)
        {
            _logger.LogInformation("Adding tracking {TrackingNumber} to fulfillment {FulfillmentId}", request.TrackingNumber, fulfillmentId);

            var fulfillment = new FulfillmentResponse
            {
                Id = fulfillmentId,
                OrderId = DbObjectId.NewId(),
                OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
                Status = FulfillmentStatus.Shipped,
                Items = new List<FulfillmentLineResponse>(),
                CreatedOnUtc = DateTime.UtcNow.AddHours(-5),
                ShippedOnUtc = DateTime.UtcNow,
                TrackingNumber = request.TrackingNumber,
                Carrier = request.Carrier
            };

            await Task.CompletedTask;
            return fulfillment;
        }

        public async Task<PickListResponse> GeneratePickListAsync(DbObjectId fulfillmentId, DbObjectId merchantId)
        {
            _logger.LogInformation("Generating pick list for fulfillment {FulfillmentId}", fulfillmentId);

            var pickList = new PickListResponse
            {
                FulfillmentId = fulfillmentId,
                OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
                CreatedOnUtc = DateTime.UtcNow,
                WarehouseName = "Main Warehouse",
                Items = Enumerable.Range(1, 5).Select(i => new PickListItem
                {
                    ProductId = DbObjectId.NewId(),
                    ProductName = $"Product {i}",
                    Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                    Quantity = i,
                    LocationBin = $"A-{i}-{i * 2}",
                    Barcode = $"BAR{DateTime.UtcNow.Ticks % 10000}",
                    IsPicked = false
                }).ToList(),
                TotalItems = 5
            };

            await Task.CompletedTask;
            return pickList;
        }
    }
}
