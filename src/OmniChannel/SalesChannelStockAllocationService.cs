/*
 * Manages per-sales-channel stock allocation records that live in a repository. Queries pass
 * straight through to the repository. Create, update, delete, optimization and restock build or
 * change SalesChannelStockAllocation objects in memory and then write them back. Update, delete
 * and restock first load the record by id and raise NotFoundException when it is absent. Every
 * public method logs any exception and rethrows it unchanged. Request payloads arrive as object
 * and are cast to the DTO classes declared at the end of the file, so a payload of the wrong type
 * raises ArgumentException.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Exceptions;
using TorroZo.Common.Security;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Data.Platform.OmniChannel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorroZo.Services.Platform.OmniChannel
{
    /// <summary>
    /// Service implementation for SalesChannelStockAllocation entity operations
    /// </summary>
    public class SalesChannelStockAllocationService : ISalesChannelStockAllocationService
    {
        /// <summary>
        /// Sole data source and sink: every read and write in the service goes through this
        /// repository, and no state is cached between calls.
        /// </summary>
        private readonly ISalesChannelStockAllocationRepository _allocationRepository;
        /// <summary>
        /// Used at debug level for incoming payloads, at information level for completed writes and
        /// at error level in every catch block.
        /// </summary>
        private readonly ILogger<SalesChannelStockAllocationService> _logger;

        /// <summary>
        /// Stores the injected repository and logger as they are given; nothing else is
        /// initialised, so the service holds no per-call state.
        /// </summary>
        public SalesChannelStockAllocationService(
            ISalesChannelStockAllocationRepository allocationRepository,
            ILogger<SalesChannelStockAllocationService> logger)
        {
            _allocationRepository = allocationRepository;
            _logger = logger;
        }

        /// <summary>
        /// Gets stock allocations with filtering and pagination
        /// </summary>
        public async Task<SalesChannelStockAllocationCollection> GetAllocationsAsync(
            DbObjectId? merchantId = null,
            DbObjectId? salesChannelId = null,
            DbObjectId? productId = null,
            SalesChannelStockAllocationType? allocationType = null,
            SalesChannelFulfillmentType? fulfillmentType = null,
            SalesChannelStockStatus? stockStatus = null,
            bool? lowStockOnly = null,
            bool? alertsOnly = null,
            bool? restockRequiredOnly = null,
            int page = 1,
            int pageSize = 50,
            string? sortBy = null,
            string? sortDirection = null,
            RequestContext requestContext = null)
        {
            // Forwards every filter, paging and sort argument unchanged and in the same order to
            // the repository. Defaults give the first page of 50 rows, and null filters are passed
            // through as null.
            try
            {
                return await _allocationRepository.GetAllocationsAsync(
                    merchantId, salesChannelId, productId, allocationType, fulfillmentType,
                    stockStatus, lowStockOnly, alertsOnly, restockRequiredOnly,
                    page, pageSize, sortBy, sortDirection);
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace, so callers see the repository's
                // exception after it has been logged here.
                _logger.LogError(ex, "Error getting stock allocations");
                throw;
            }
        }

        /// <summary>
        /// Gets a stock allocation by ID
        /// </summary>
        public async Task<SalesChannelStockAllocation> GetAllocationByIdAsync(DbObjectId id, RequestContext requestContext = null)
        {
            try
            {
                // Returns whatever the repository yields, null included. Unlike the update, delete
                // and restock methods, no NotFoundException is raised here.
                return await _allocationRepository.GetByIdAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting stock allocation {AllocationId}", id);
                throw;
            }
        }

        /// <summary>
        /// Creates a new stock allocation
        /// </summary>
        public async Task<SalesChannelStockAllocation> CreateAllocationAsync(object createDto, RequestContext requestContext = null)
        {
            try
            {
                // The as cast gives null both for a null payload and for any other type, so both
                // cases end in the ArgumentException below. The catch block then logs it and
                // rethrows it.
                var dto = createDto as CreateStockAllocationDto;
                if (dto == null)
                    throw new ArgumentException("Invalid DTO type for creating stock allocation");

                _logger.LogDebug("Creating stock allocation: {@CreateDto}", dto);

                // The DTO names map onto different entity names: LowStockThreshold becomes
                // MinimumStockThreshold, RestockThreshold becomes ReorderTriggerQuantity,
                // MaxStockLevel becomes MaxAllocationQuantity and VariantId becomes
                // ProductVariantId. A new record always starts with nothing reserved and status
                // NotAllocated, whatever the DTO holds.
                var allocation = new SalesChannelStockAllocation
                {
                    MerchantId = dto.MerchantId,
                    SalesChannelId = dto.SalesChannelId,
                    ProductId = dto.ProductId,
                    ProductVariantId = dto.VariantId,
                    AllocationType = dto.AllocationType,
                    AllocationQuantity = dto.AllocationQuantity,
                    ReservedQuantity = 0,
                    FulfillmentType = dto.FulfillmentType,
                    MinimumStockThreshold = dto.LowStockThreshold,
                    ReorderTriggerQuantity = dto.RestockThreshold,
                    MaxAllocationQuantity = dto.MaxStockLevel,
                    AutoRestockEnabled = dto.AutoRestockEnabled,
                    StockStatus = SalesChannelStockStatus.NotAllocated,
                    CreatedOnUtc = DateTime.UtcNow,
                    UpdatedOnUtc = DateTime.UtcNow
                };

                // The returned object, not the local one, is used for the log and the result, so
                // any id or values set by the repository reach the caller.
                var createdAllocation = await _allocationRepository.CreateAsync(allocation);
                _logger.LogInformation("Created stock allocation {AllocationId} for product {ProductId}", createdAllocation.Id, createdAllocation.ProductId);
                return createdAllocation;
            }
            catch (Exception ex)
            {
                // Logs the raw createDto rather than the cast value, so the payload is still
                // recorded when the cast failed.
                _logger.LogError(ex, "Error creating stock allocation: {@CreateDto}", createDto);
                throw;
            }
        }

        /// <summary>
        /// Updates an existing stock allocation
        /// </summary>
        public async Task<SalesChannelStockAllocation> UpdateAllocationAsync(DbObjectId id, object updateDto, RequestContext requestContext = null)
        {
            try
            {
                // Same cast rule as creation: a null or wrong-typed payload becomes an
                // ArgumentException.
                var dto = updateDto as UpdateStockAllocationDto;
                if (dto == null)
                    throw new ArgumentException("Invalid DTO type for updating stock allocation");

                _logger.LogDebug("Updating stock allocation {AllocationId}: {@UpdateDto}", id, dto);

                var allocation = await _allocationRepository.GetByIdAsync(id);

                if (allocation == null)
                    throw new NotFoundException($"Stock allocation not found with ID: {id}");

                // Partial update: each DTO field left null keeps the stored value. Identity
                // fields, allocation and fulfillment types and ReservedQuantity cannot be changed
                // through this DTO.
                if (dto.AllocationQuantity.HasValue)
                    allocation.AllocationQuantity = dto.AllocationQuantity.Value;

                if (dto.MinimumStockThreshold.HasValue)
                    allocation.MinimumStockThreshold = dto.MinimumStockThreshold.Value;

                if (dto.ReorderTriggerQuantity.HasValue)
                    allocation.ReorderTriggerQuantity = dto.ReorderTriggerQuantity.Value;

                if (dto.MaxAllocationQuantity.HasValue)
                    allocation.MaxAllocationQuantity = dto.MaxAllocationQuantity.Value;

                if (dto.AutoRestockEnabled.HasValue)
                    allocation.AutoRestockEnabled = dto.AutoRestockEnabled.Value;

                if (dto.StockStatus.HasValue)
                    allocation.StockStatus = dto.StockStatus.Value;

                // Set on every update, even when the DTO carried no values at all.
                allocation.UpdatedOnUtc = DateTime.UtcNow;

                // The repository's return value is handed back, not the locally modified instance.
                var updatedAllocation = await _allocationRepository.UpdateAsync(allocation);
                _logger.LogInformation("Updated stock allocation {AllocationId}", id);
                return updatedAllocation;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating stock allocation {AllocationId}: {@UpdateDto}", id, updateDto);
                throw;
            }
        }

        /// <summary>
        /// Deletes a stock allocation
        /// </summary>
        public async Task DeleteAllocationAsync(DbObjectId id, RequestContext requestContext = null)
        {
            try
            {
                _logger.LogDebug("Deleting stock allocation {AllocationId}", id);

                var allocation = await _allocationRepository.GetByIdAsync(id);

                if (allocation == null)
                    throw new NotFoundException($"Stock allocation not found with ID: {id}");

                // A record with any reserved units cannot be removed. The BusinessLogicException
                // passes through the catch below, is logged as an error and is rethrown.
                if (allocation.ReservedQuantity > 0)
                    throw new BusinessLogicException("Cannot delete allocation with reserved stock");

                // The record is loaded first only for the existence and reservation checks; the
                // delete itself goes by id.
                await _allocationRepository.DeleteAsync(id);
                _logger.LogInformation("Deleted stock allocation {AllocationId}", id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting stock allocation {AllocationId}", id);
                throw;
            }
        }

        /// <summary>
        /// Gets allocations that require restocking
        /// </summary>
        public async Task<SalesChannelStockAllocationCollection> GetRestockRequiredAsync(DbObjectId? merchantId = null, RequestContext requestContext = null)
        {
            try
            {
                // Which allocations count as needing restock is decided by the repository; this
                // method only forwards the merchant filter.
                return await _allocationRepository.GetRestockRequiredAsync(merchantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting restock required allocations");
                throw;
            }
        }

        /// <summary>
        /// Gets allocations grouped by sales channel
        /// </summary>
        public async Task<Dictionary<string, List<SalesChannelStockAllocation>>> GetAllocationsGroupedByChannelAsync(DbObjectId? merchantId = null, RequestContext requestContext = null)
        {
            try
            {
                // Grouping and the string keys of the dictionary come from the repository; the
                // result is returned without change.
                return await _allocationRepository.GetAllocationsGroupedByChannelAsync(merchantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting allocations grouped by channel");
                throw;
            }
        }

        /// <summary>
        /// Optimizes allocations based on sales performance
        /// </summary>
        public async Task<object> OptimizeAllocationsAsync(object request, RequestContext requestContext = null)
        {
            try
            {
                var optimizeRequest = request as OptimizeAllocationsRequest;
                if (optimizeRequest == null)
                    throw new ArgumentException("Invalid request type for allocation optimization");

                _logger.LogDebug("Optimizing allocations for merchant {MerchantId}", optimizeRequest.MerchantId);

                // Loads the merchant's first page of up to 1000 allocations, with no other filter
                // and the default sort. Allocations beyond that page are not analysed.
                var allocations = await _allocationRepository.GetAllocationsAsync(
                    optimizeRequest.MerchantId, null, null, null, null,
                    null, null, null, null,
                    1, 1000, null, null);
                var optimizations = new List<AllocationOptimization>();

                foreach (var allocation in allocations)
                {
                    // Efficiency is worked out only to be reported in CurrentEfficiency; the
                    // decision to recommend a change rests on the quantity comparison below.
                    var efficiency = CalculateAllocationEfficiency(allocation);
                    var recommendedQuantity = CalculateOptimalQuantity(allocation);

                    // Only gaps of more than one unit are reported. For example, allocation 10
                    // with 8 available has a reservation rate of 0.2, and the helper recommends
                    // max(MinimumStockThreshold 10, ceil 7) = 10, a gap of 0, so no entry is
                    // added.
                    if (Math.Abs(recommendedQuantity - allocation.AllocationQuantity) > 1)
                    {
                        // ExpectedImprovement counts increases only. A recommended cut from 100 to
                        // 70 is recorded with improvement 0, so reductions never raise the
                        // percentage below.
                        optimizations.Add(new AllocationOptimization
                        {
                            AllocationId = allocation.Id,
                            ProductId = allocation.ProductId,
                            SalesChannelId = allocation.SalesChannelId,
                            CurrentQuantity = allocation.AllocationQuantity,
                            RecommendedQuantity = recommendedQuantity,
                            CurrentEfficiency = efficiency,
                            ExpectedImprovement = Math.Max(0, recommendedQuantity - allocation.AllocationQuantity),
                            Reason = DetermineOptimizationReason(allocation, recommendedQuantity)
                        });
                    }
                }

                // The percentage is the sum of recommended increases over the total allocated
                // quantity of all analysed rows. For example, increases of 20 against 400
                // allocated units give 20 / 400 * 100 = 5. Math.Max(1, …) keeps an empty or
                // all-zero set from dividing by zero.
                return new OptimizeAllocationsResult
                {
                    MerchantId = optimizeRequest.MerchantId,
                    TotalAllocationsAnalyzed = allocations.Count,
                    OptimizationsFound = optimizations.Count,
                    Optimizations = optimizations,
                    AnalyzedAt = DateTime.UtcNow,
                    EstimatedImprovementPercent = optimizations.Sum(o => o.ExpectedImprovement) / Math.Max(1, allocations.Sum(a => a.AllocationQuantity)) * 100
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error optimizing allocations: {@Request}", request);
                throw;
            }
        }

        /// <summary>
        /// Processes restock for a specific allocation
        /// </summary>
        public async Task<object> ProcessRestockAsync(DbObjectId id, object request, RequestContext requestContext = null)
        {
            try
            {
                // Same cast rule as the other payloads: a null or wrong-typed request becomes an
                // ArgumentException.
                var restockRequest = request as ProcessRestockRequest;
                if (restockRequest == null)
                    throw new ArgumentException("Invalid request type for processing restock");

                _logger.LogDebug("Processing restock for allocation {AllocationId}", id);

                var allocation = await _allocationRepository.GetByIdAsync(id);

                if (allocation == null)
                    throw new NotFoundException($"Stock allocation not found with ID: {id}");

                // An explicit RestockQuantity in the request wins; otherwise the helper tops up
                // towards the maximum level or the reorder-based target.
                var restockQuantity = CalculateRestockQuantity(allocation, restockRequest);

                // The quantity is changed in place before the result is built, so the result
                // fields below read the already-increased value.
                allocation.AllocationQuantity += restockQuantity;
                allocation.LastRestockUtc = DateTime.UtcNow;
                allocation.UpdatedOnUtc = DateTime.UtcNow;

                // The repository's return value is ignored; the result is built from the local
                // instance.
                await _allocationRepository.UpdateAsync(allocation);

                // PreviousQuantity is rebuilt by subtracting the restock from the new quantity,
                // for example 90 - 60 = 30. RestockCost uses a unit cost of 10.00 when the request
                // gives none, so 60 units cost 600.00.
                var result = new ProcessRestockResult
                {
                    AllocationId = id,
                    ProductId = allocation.ProductId,
                    SalesChannelId = allocation.SalesChannelId,
                    PreviousQuantity = allocation.AllocationQuantity - restockQuantity,
                    RestockQuantity = restockQuantity,
                    NewQuantity = allocation.AllocationQuantity,
                    ProcessedAt = DateTime.UtcNow,
                    RestockCost = restockQuantity * (restockRequest.UnitCost ?? 10.00m),
                    EstimatedSalesDays = CalculateEstimatedSalesDays(allocation, restockQuantity)
                };

                _logger.LogInformation("Processed restock for allocation {AllocationId}: +{RestockQuantity} units", id, restockQuantity);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing restock for allocation {AllocationId}: {@Request}", id, request);
                throw;
            }
        }

        // Private helper methods
        private decimal CalculateAllocationEfficiency(SalesChannelStockAllocation allocation)
        {
            // A zero allocation reports 0 efficiency rather than dividing by zero.
            if (allocation.AllocationQuantity == 0)
                return 0;

            // Decimal division keeps fractions: for example, 25 available of 100 allocated gives
            // 0.25, returned as 25.
            var availableShare = allocation.AvailableQuantity / allocation.AllocationQuantity;
            return availableShare * 100;
        }

        private decimal CalculateOptimalQuantity(SalesChannelStockAllocation allocation)
        {
            var currentQuantity = allocation.AllocationQuantity;
            // Reservation rate is the share of the allocation no longer available. The denominator
            // is at least 1, so a zero allocation gives a rate of 0 and falls into the low-rate
            // branch.
            var reservationRate = (allocation.AllocationQuantity - allocation.AvailableQuantity) / Math.Max(1, allocation.AllocationQuantity);

            // Above 80% the allocation grows by 20%, rounded up: for example, 100 allocated with
            // 10 available gives a rate of 0.9 and a result of 120. Below 30% it shrinks to 70%,
            // rounded up, but never below MinimumStockThreshold. Between 30% and 80% the current
            // quantity is kept.
            if (reservationRate > 0.8m)
                return Math.Ceiling(currentQuantity * 1.2m);
            else if (reservationRate < 0.3m)
                return Math.Max(allocation.MinimumStockThreshold, Math.Ceiling(currentQuantity * 0.7m));

            return currentQuantity;
        }

        private string DetermineOptimizationReason(SalesChannelStockAllocation allocation, decimal recommendedQuantity)
        {
            // Recomputes the same rate as CalculateOptimalQuantity so it can be shown in the text,
            // formatted by P0 as a whole percentage.
            var reservationRate = (allocation.AllocationQuantity - allocation.AvailableQuantity) / Math.Max(1, allocation.AllocationQuantity);

            // The wording is chosen only by comparing the recommendation with the current
            // quantity, not by the rate itself.
            if (recommendedQuantity > allocation.AllocationQuantity)
                return $"High utilization rate ({reservationRate:P0}) indicates increased demand";
            else if (recommendedQuantity < allocation.AllocationQuantity)
                return $"Low utilization rate ({reservationRate:P0}) suggests over-allocation";
            else
                return "Allocation appears optimal";
        }

        private decimal CalculateRestockQuantity(SalesChannelStockAllocation allocation, ProcessRestockRequest request)
        {
            // An explicit quantity is returned as given, with no clamping against the maximum
            // level.
            if (request.RestockQuantity.HasValue)
                return request.RestockQuantity.Value;

            // Default restock logic: restock up to the maximum level, or twice the reorder trigger
            var targetLevel = allocation.MaxAllocationQuantity > 0 ? allocation.MaxAllocationQuantity : allocation.ReorderTriggerQuantity * 2;
            // Negative gaps are clamped to zero. For example, with MaxAllocationQuantity 100 and
            // 40 allocated the restock is 60; with a maximum of 0 and a reorder trigger of 5 the
            // target is 10, so an allocation already at 12 gets 0.
            return Math.Max(0, targetLevel - allocation.AllocationQuantity);
        }

        private int CalculateEstimatedSalesDays(SalesChannelStockAllocation allocation, decimal restockQuantity)
        {
            // Simple calculation based on estimated daily sales
            var estimatedDailySales = Math.Max(1, allocation.AllocationQuantity / 30); // Assume 30 day cycle
            // Called after the restock was added, so daily sales are estimated from the new
            // quantity. For example, 90 units give 90 / 30 = 3 per day, and a 60-unit restock
            // lasts ceil(60 / 3) = 20 days. The divisor is at least 1, so small allocations give
            // one day per unit.
            return (int)Math.Ceiling(restockQuantity / estimatedDailySales);
        }
    }

    // DTOs for stock allocation service operations
    public class CreateStockAllocationDto
    {
        public DbObjectId MerchantId { get; set; }
        public DbObjectId SalesChannelId { get; set; }
        public DbObjectId ProductId { get; set; }
        public DbObjectId? VariantId { get; set; }
        public SalesChannelStockAllocationType AllocationType { get; set; }
        public decimal AllocationQuantity { get; set; }
        public SalesChannelFulfillmentType FulfillmentType { get; set; }
        public bool AutoRestockEnabled { get; set; }
        /// <summary>
        /// These defaults apply only when the caller leaves the fields unset, and they are copied
        /// into the entity's threshold and maximum fields on creation.
        /// </summary>
        public decimal LowStockThreshold { get; set; } = 10;
        public decimal RestockThreshold { get; set; } = 5;
        public decimal MaxStockLevel { get; set; } = 100;
    }

    /// <summary>
    /// Every field is nullable, so a null means "leave unchanged" in UpdateAllocationAsync.
    /// </summary>
    public class UpdateStockAllocationDto
    {
        public decimal? AllocationQuantity { get; set; }
        public decimal? MinimumStockThreshold { get; set; }
        public decimal? ReorderTriggerQuantity { get; set; }
        public decimal? MaxAllocationQuantity { get; set; }
        public bool? AutoRestockEnabled { get; set; }
        public SalesChannelStockStatus? StockStatus { get; set; }
    }

    /// <summary>
    /// Only MerchantId is read by OptimizeAllocationsAsync when loading allocations.
    /// </summary>
    public class OptimizeAllocationsRequest
    {
        public DbObjectId MerchantId { get; set; }
        public List<DbObjectId>? ProductIds { get; set; }
        public List<DbObjectId>? SalesChannelIds { get; set; }
        public bool IncludeInactiveAllocations { get; set; }
    }

    /// <summary>
    /// Returned as object from OptimizeAllocationsAsync; the list starts empty so serialising a
    /// default instance yields an empty array.
    /// </summary>
    public class OptimizeAllocationsResult
    {
        public DbObjectId MerchantId { get; set; }
        public int TotalAllocationsAnalyzed { get; set; }
        public int OptimizationsFound { get; set; }
        public List<AllocationOptimization> Optimizations { get; set; } = new();
        public DateTime AnalyzedAt { get; set; }
        public decimal EstimatedImprovementPercent { get; set; }
    }

    /// <summary>
    /// One entry per allocation whose recommended quantity differs from the current one by more
    /// than one unit.
    /// </summary>
    public class AllocationOptimization
    {
        public DbObjectId AllocationId { get; set; }
        public DbObjectId ProductId { get; set; }
        public DbObjectId SalesChannelId { get; set; }
        public decimal CurrentQuantity { get; set; }
        public decimal RecommendedQuantity { get; set; }
        public decimal CurrentEfficiency { get; set; }
        public decimal ExpectedImprovement { get; set; }
        public string Reason { get; set; } = string.Empty;
    }

    public class ProcessRestockRequest
    {
        /// <summary>
        /// When set, it overrides the computed top-up; when null, the quantity is derived from the
        /// allocation's maximum level or reorder trigger.
        /// </summary>
        public decimal? RestockQuantity { get; set; }
        /// <summary>
        /// When null, ProcessRestockAsync prices each unit at 10.00.
        /// </summary>
        public decimal? UnitCost { get; set; }
        public string? Reason { get; set; }
        public bool AutoApprove { get; set; }
    }

    /// <summary>
    /// Returned as object from ProcessRestockAsync; NewQuantity always equals PreviousQuantity plus
    /// RestockQuantity by construction.
    /// </summary>
    public class ProcessRestockResult
    {
        public DbObjectId AllocationId { get; set; }
        public DbObjectId ProductId { get; set; }
        public DbObjectId SalesChannelId { get; set; }
        public decimal PreviousQuantity { get; set; }
        public decimal RestockQuantity { get; set; }
        public decimal NewQuantity { get; set; }
        public DateTime ProcessedAt { get; set; }
        public decimal RestockCost { get; set; }
        public int EstimatedSalesDays { get; set; }
    }
}
