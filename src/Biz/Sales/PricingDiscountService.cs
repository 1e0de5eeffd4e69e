/*
 * Returns price-rule and discount-code responses built in memory, without storing or loading
 * anything. The create methods copy request fields onto a new id with a fresh UTC creation time.
 * The get, list and validate methods return fixed values, echoing only the id or code they are
 * given. No state is kept between calls, so the methods may be called in any order.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Services.Platform.Biz.Sales
{
    public class PricingDiscountService
    {
        public PricingDiscountService(ILogger<PricingDiscountService> logger)
        {
        }

        /// <summary>
        /// The id is newly generated, so two identical requests yield rules with different ids.
        /// </summary>
        public async Task<PriceRuleResponse> CreatePriceRuleAsync(CreatePriceRuleRequest request, DbObjectId merchantId)
        {
            // Awaiting an already completed task returns at once, so each method here finishes
            // synchronously.
            await Task.CompletedTask;
            return new PriceRuleResponse
            {
                Id = DbObjectId.NewId(),
                Name = request.Name,
                Type = request.Type,
                Value = request.Value,
                IsActive = request.IsActive,
                CreatedOnUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Only Id depends on the argument; the name, the Percentage type with value 20 and the
        /// active flag are the same for every id.
        /// </summary>
        public async Task<PriceRuleResponse> GetPriceRuleByIdAsync(string id, DbObjectId merchantId)
        {
            await Task.CompletedTask;
            return new PriceRuleResponse
            {
                Id = new DbObjectId(id),
                Name = "Summer Sale",
                Type = PriceRuleType.Percentage,
                Value = 20,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns the same single rule whatever the request filters or pages. totalCount is taken
        /// from the list itself, so it is always 1.
        /// </summary>
        public async Task<(List<PriceRuleResponse> rules, int totalCount)> ListPriceRulesAsync(ListPriceRulesRequest request, DbObjectId merchantId)
        {
            await Task.CompletedTask;
            var rules = new List<PriceRuleResponse>
            {
                new PriceRuleResponse
                {
                    Id = DbObjectId.NewId(),
                    Name = "Summer Sale",
                    Type = PriceRuleType.Percentage,
                    Value = 20,
                    IsActive = true,
                    CreatedOnUtc = DateTime.UtcNow
                }
            };
            return (rules, rules.Count);
        }

        /// <summary>
        /// A new code starts with UsedCount 0. MaxUses, StartDate and EndDate pass through from the
        /// request unchanged.
        /// </summary>
        public async Task<DiscountCodeResponse> CreateDiscountCodeAsync(CreateDiscountCodeRequest request, DbObjectId merchantId)
        {
            await Task.CompletedTask;
            return new DiscountCodeResponse
            {
                Id = DbObjectId.NewId(),
                Code = request.Code,
                Type = request.Type,
                Value = request.Value,
                UsedCount = 0,
                MaxUses = request.MaxUses,
                IsActive = request.IsActive,
                StartDate = request.StartDate,
                EndDate = request.EndDate,
                CreatedOnUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Reports 15 of 100 uses taken and leaves StartDate and EndDate unset, whatever id is
        /// asked for.
        /// </summary>
        public async Task<DiscountCodeResponse> GetDiscountCodeByIdAsync(string id, DbObjectId merchantId)
        {
            await Task.CompletedTask;
            return new DiscountCodeResponse
            {
                Id = new DbObjectId(id),
                Code = "SUMMER20",
                Type = DiscountType.Percentage,
                Value = 20,
                UsedCount = 15,
                MaxUses = 100,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns one fixed code regardless of the request, so totalCount, read from the list, is
        /// 1.
        /// </summary>
        public async Task<(List<DiscountCodeResponse> codes, int totalCount)> ListDiscountCodesAsync(ListDiscountCodesRequest request, DbObjectId merchantId)
        {
            await Task.CompletedTask;
            var codes = new List<DiscountCodeResponse>
            {
                new DiscountCodeResponse
                {
                    Id = DbObjectId.NewId(),
                    Code = "SUMMER20",
                    Type = DiscountType.Percentage,
                    Value = 20,
                    UsedCount = 15,
                    MaxUses = 100,
                    IsActive = true,
                    CreatedOnUtc = DateTime.UtcNow
                }
            };
            return (codes, codes.Count);
        }

        /// <summary>
        /// Echoes the requested code with a new id. Type, value, usage counts and the active flag
        /// are identical for any code or merchant, so every call yields an active 20 percent code
        /// with 15 of 100 uses.
        /// </summary>
        public async Task<DiscountCodeResponse> ValidateDiscountCodeAsync(ValidateDiscountCodeRequest request, DbObjectId merchantId)
        {
            await Task.CompletedTask;
            return new DiscountCodeResponse
            {
                Id = DbObjectId.NewId(),
                Code = request.Code,
                Type = DiscountType.Percentage,
                Value = 20,
                UsedCount = 15,
                MaxUses = 100,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow
            };
        }
    }
}
