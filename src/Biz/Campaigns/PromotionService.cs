/*
 * Handles merchant-scoped promotion codes. Reads go straight to the repository after page and
 * limit values are clamped. Create and update check dates and per-merchant code uniqueness before
 * saving. ValidatePromotionCodeAsync runs a cart through ordered checks and stops at the first
 * failure; a passing cart ends with the discount calculation. Validation reports failures in a
 * result object rather than by throwing, except that an empty code throws. Validation neither
 * records usage nor changes counters: recording is the separate RecordPromotionUsageAsync call,
 * and UpdatePromotionAsync keeps the stored CurrentUses.
 */
using TorroZo.Common.Platform.Biz.Campaigns;
using TorroZo.Data.Platform.Biz.Campaigns;

namespace TorroZo.Services.Platform.Biz.Campaigns;

/// <summary>
/// Service for promotion business logic
/// </summary>
public class PromotionService(PromotionRepository promotionRepository) : IOEliteService
{
    private readonly PromotionRepository _promotionRepository = promotionRepository;

    /// <summary>
    /// Get active promotions for a merchant
    /// </summary>
    public async Task<List<Promotion>> GetActivePromotionsAsync(
        DbObjectId merchantId,
        int limit = 50)
    {
        // Only the upper bound is clamped here: 500 becomes 100, while 0 or a negative value
        // reaches the repository as given.
        if (limit > 100) limit = 100;
        return await _promotionRepository.GetActivePromotionsAsync(merchantId, limit);
    }

    /// <summary>
    /// Get all promotions for admin management
    /// </summary>
    public async Task<(List<Promotion> Items, int TotalCount)> GetPromotionsByMerchantAsync(
        DbObjectId merchantId,
        bool? isActive = null,
        string? category = null,
        int page = 1,
        int limit = 20)
    {
        // Out-of-range values are normalized, not rejected: page 0 with limit 0 becomes page 1
        // with limit 20, and limit 250 becomes 100.
        if (page < 1) page = 1;
        if (limit < 1) limit = 20;
        if (limit > 100) limit = 100;

        return await _promotionRepository.GetPromotionsByMerchantAsync(merchantId, isActive, category, page, limit);
    }

    /// <summary>
    /// Get promotion by code
    /// </summary>
    public async Task<Promotion?> GetPromotionByCodeAsync(string code, DbObjectId merchantId)
    {
        // The code is passed on without trimming or case changes. Because validation calls this
        // method, an empty or whitespace code throws from ValidatePromotionCodeAsync instead of
        // returning an invalid result.
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Promotion code cannot be empty");

        return await _promotionRepository.GetPromotionByCodeAsync(code, merchantId);
    }

    /// <summary>
    /// Get promotion by ID (admin)
    /// </summary>
    public async Task<Promotion?> GetPromotionByIdAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        return await _promotionRepository.GetPromotionByIdAsync(promotionId, merchantId);
    }

    /// <summary>
    /// Validate promotion code for a specific order/cart
    /// </summary>
    public async Task<PromotionValidationResult> ValidatePromotionCodeAsync(
        string code,
        DbObjectId merchantId,
        decimal cartTotal,
        DbObjectId? customerId = null,
        List<DbObjectId>? productIds = null,
        List<DbObjectId>? categoryIds = null)
    {
        // The result starts out invalid, and every early return sets only Message plus the flag
        // for its own check. Flags for checks that never ran keep their defaults; an expired code,
        // for instance, reports MeetsMinimumAmount false even though the cart total was never
        // compared.
        var result = new PromotionValidationResult { Code = code, IsValid = false };

        // Get promotion by code
        var promotion = await GetPromotionByCodeAsync(code, merchantId);
        if (promotion == null)
        {
            result.Message = "Promotion code not found";
            return result;
        }

        // Check if active
        if (!promotion.IsActive)
        {
            result.Message = "Promotion code is not active";
            return result;
        }

        // Check dates
        var now = DateTime.UtcNow;
        // Both bounds are compared with UtcNow, so the stored dates are read as UTC. A start or
        // end exactly equal to now passes.
        if (promotion.StartDate > now)
        {
            result.Message = "Promotion has not started yet";
            result.IsExpired = false;
            return result;
        }

        if (promotion.EndDate < now)
        {
            result.Message = "Promotion has expired";
            result.IsExpired = true;
            return result;
        }

        // Check usage limit
        if (promotion.MaxUses.HasValue && promotion.CurrentUses >= promotion.MaxUses.Value)
        {
            result.Message = "Promotion usage limit reached";
            result.IsUsageLimitReached = true;
            return result;
        }

        // Check minimum order amount
        if (cartTotal < promotion.MinimumAmount)
        {
            result.Message = $"Minimum order amount of {promotion.MinimumAmount:C} required";
            result.MeetsMinimumAmount = false;
            result.RequiredAmount = promotion.MinimumAmount;
            return result;
        }
        result.MeetsMinimumAmount = true;

        // Check authentication requirement
        if (promotion.RequiresAuthentication && !customerId.HasValue)
        {
            result.Message = "Promotion requires customer login";
            return result;
        }

        // Check first-time customer
        if (promotion.FirstTimeCustomersOnly && customerId.HasValue)
        {
            var hasUsed = await _promotionRepository.HasCustomerUsedPromotionAsync(promotion.Id, customerId.Value);
            if (hasUsed)
            {
                result.Message = "Promotion is for first-time customers only";
                return result;
            }
        }

        // Check per-customer limit
        if (promotion.MaxUsesPerCustomer.HasValue && customerId.HasValue)
        {
            var customerUsageCount = await _promotionRepository.GetCustomerUsageCountAsync(promotion.Id, customerId.Value);
            if (customerUsageCount >= promotion.MaxUsesPerCustomer.Value)
            {
                result.Message = "You have reached the usage limit for this promotion";
                return result;
            }
        }

        // Check product eligibility
        if (productIds?.Any() == true)
        {
            if (promotion.ApplicableProductIds?.Any() == true)
            {
                if (!productIds.Any(pid => promotion.ApplicableProductIds.Contains(pid)))
                {
                    result.Message = "Promotion does not apply to items in your cart";
                    return result;
                }
            }

            if (promotion.ExcludedProductIds?.Any() == true)
            {
                if (productIds.Any(pid => promotion.ExcludedProductIds.Contains(pid)))
                {
                    result.Message = "Some items in your cart are excluded from this promotion";
                    return result;
                }
            }
        }

        // Calculate discount
        result.DiscountAmount = CalculateDiscountAmount(promotion, cartTotal);
        result.IsValid = true;
        result.Message = "Promotion code is valid";
        result.Promotion = promotion;

        return result;
    }

    /// <summary>
    /// Calculate discount amount based on promotion type
    /// </summary>
    private decimal CalculateDiscountAmount(Promotion promotion, decimal cartTotal)
    {
        // A percentage of 15 on a cart of 200 gives 30, capped to 25 if MaxDiscountAmount is 25. A
        // fixed 20 on a cart of 12.50 gives 12.50. Free shipping and unknown types give 0, because
        // cartTotal carries no shipping amount.
        decimal discount = 0;

        switch (promotion.DiscountType)
        {
            case PromotionDiscountType.Percentage:
                discount = cartTotal * (promotion.DiscountValue / 100);
                if (promotion.MaxDiscountAmount.HasValue && discount > promotion.MaxDiscountAmount.Value)
                {
                    discount = promotion.MaxDiscountAmount.Value;
                }
                break;

            case PromotionDiscountType.FixedAmount:
                discount = promotion.DiscountValue;
                if (discount > cartTotal) discount = cartTotal;
                break;

            case PromotionDiscountType.FreeShipping:
                discount = 0;
                break;

            default:
                discount = 0;
                break;
        }

        // Math.Round without a mode rounds midpoints to even, so 0.125 becomes 0.12.
        return Math.Round(discount, 2);
    }

    /// <summary>
    /// Create new promotion (Admin)
    /// </summary>
    public async Task<Promotion> CreatePromotionAsync(
        Promotion promotion,
        DbObjectId createdBy)
    {
        // Validation
        if (promotion.StartDate >= promotion.EndDate)
            throw new ArgumentException("End date must be after start date");

        // A start date equal to the end date is rejected by the check above, as is a start after
        // the end.
        if (string.IsNullOrWhiteSpace(promotion.Code))
            throw new ArgumentException("Promotion code is required");

        // Check if code is unique for merchant
        var isUnique = await _promotionRepository.IsCodeUniqueAsync(
            promotion.Code,
            promotion.OwnerMerchantId);

        if (!isUnique)
            throw new ArgumentException($"Promotion code '{promotion.Code}' is already in use");

        // Validate discount value
        if (promotion.DiscountValue <= 0)
            throw new ArgumentException("Discount value must be greater than zero");

        // A percentage of 100 is allowed and 100.01 is rejected; fixed amounts have no upper bound
        // here.
        if (promotion.DiscountType == PromotionDiscountType.Percentage && promotion.DiscountValue > 100)
            throw new ArgumentException("Percentage discount cannot exceed 100%");

        // On creation, the creator is also recorded as the last updater.
        promotion.CreatedBy = createdBy;
        promotion.UpdatedBy = createdBy;

        return await _promotionRepository.CreatePromotionAsync(promotion);
    }

    /// <summary>
    /// Update existing promotion (Admin)
    /// </summary>
    public async Task<Promotion> UpdatePromotionAsync(
        Promotion promotion,
        DbObjectId updatedBy)
    {
        // The lookup uses the merchant id carried on the incoming promotion. A miss throws
        // UnauthorizedAccessException, unlike the ArgumentException thrown on create. Of the
        // create checks, only the date and uniqueness rules run again here.
        var existing = await _promotionRepository.GetPromotionByIdAsync(
            promotion.Id,
            promotion.OwnerMerchantId);

        if (existing == null)
            throw new UnauthorizedAccessException("Promotion not found or access denied");

        // Validation
        if (promotion.StartDate >= promotion.EndDate)
            throw new ArgumentException("End date must be after start date");

        // Check if code is unique (excluding current promotion)
        var isUnique = await _promotionRepository.IsCodeUniqueAsync(
            promotion.Code,
            promotion.OwnerMerchantId,
            excludePromotionId: promotion.Id);

        // Excluding the promotion's own id lets it keep its current code without clashing with
        // itself.
        if (!isUnique)
            throw new ArgumentException($"Promotion code '{promotion.Code}' is already in use");

        // Preserve immutable fields
        promotion.CreatedAt = existing.CreatedAt;
        // The stored creation fields and usage count override whatever the caller sent, so these
        // values survive any edit.
        promotion.CreatedBy = existing.CreatedBy;
        promotion.CurrentUses = existing.CurrentUses; // Don't allow direct update
        promotion.UpdatedBy = updatedBy;

        return await _promotionRepository.UpdatePromotionAsync(promotion);
    }

    /// <summary>
    /// Delete promotion (Admin)
    /// </summary>
    public async Task<bool> DeletePromotionAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        // The repository's boolean is returned as is, with no exception for a missing or foreign
        // promotion.
        return await _promotionRepository.DeletePromotionAsync(promotionId, merchantId);
    }

    /// <summary>
    /// Record promotion usage
    /// </summary>
    public async Task<PromotionUsage> RecordPromotionUsageAsync(
        DbObjectId promotionId,
        DbObjectId customerId,
        DbObjectId merchantId,
        decimal discountAmount,
        decimal orderTotal,
        DbObjectId? orderId = null)
    {
        // The code is copied into the usage record so the record holds the code string as well as
        // the id.
        var promotion = await _promotionRepository.GetPromotionByIdAsync(promotionId, merchantId);
        if (promotion == null)
            throw new ArgumentException("Promotion not found");

        // The discount and order total are stored as the caller passes them; nothing is recomputed
        // or checked against the promotion.
        var usage = new PromotionUsage
        {
            PromotionId = promotionId,
            PromotionCode = promotion.Code,
            CustomerId = customerId,
            OrderId = orderId,
            MerchantId = merchantId,
            DiscountAmount = discountAmount,
            OrderTotal = orderTotal
        };

        return await _promotionRepository.RecordUsageAsync(usage);
    }

    /// <summary>
    /// Get promotion analytics
    /// </summary>
    public async Task<PromotionAnalytics?> GetPromotionAnalyticsAsync(
        DbObjectId promotionId,
        DbObjectId merchantId)
    {
        return await _promotionRepository.GetPromotionAnalyticsAsync(promotionId, merchantId);
    }
}

/// <summary>
/// Promotion validation result
/// </summary>
public class PromotionValidationResult
{
    /// <summary>
    /// DiscountAmount and Promotion are set only when validation succeeds. RequiredAmount is set
    /// only when the minimum check fails, and IsExpired is true only when the end date has passed.
    /// </summary>
    public bool IsValid { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool IsExpired { get; set; }
    public bool IsUsageLimitReached { get; set; }
    public bool MeetsMinimumAmount { get; set; }
    public decimal RequiredAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public Promotion? Promotion { get; set; }
}
