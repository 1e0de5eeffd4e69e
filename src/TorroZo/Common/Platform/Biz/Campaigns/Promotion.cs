namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>
/// A merchant's promotion code: its discount, the dates it runs between, its minimum order, and
/// how often it (and each customer) may use it.
/// </summary>
public class Promotion : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Category { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int? MaxUses { get; set; }

    /// <summary>How many times the promotion was used; each recorded usage adds one.</summary>
    public int CurrentUses { get; set; }
    public decimal MinimumAmount { get; set; }
    public bool RequiresAuthentication { get; set; }
    public bool FirstTimeCustomersOnly { get; set; }
    public int? MaxUsesPerCustomer { get; set; }
    public List<DbObjectId>? ApplicableProductIds { get; set; }
    public List<DbObjectId>? ExcludedProductIds { get; set; }
    public PromotionDiscountType DiscountType { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal? MaxDiscountAmount { get; set; }
    public DbObjectId CreatedBy { get; set; }
    public DbObjectId UpdatedBy { get; set; }
}
