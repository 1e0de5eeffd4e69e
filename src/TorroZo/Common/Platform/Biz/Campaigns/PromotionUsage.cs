namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>One use of a promotion by a customer, on an order.</summary>
public class PromotionUsage : BaseEntity
{
    public DbObjectId PromotionId { get; set; }
    public string PromotionCode { get; set; } = string.Empty;
    public DbObjectId CustomerId { get; set; }
    public DbObjectId? OrderId { get; set; }
    public DbObjectId MerchantId { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal OrderTotal { get; set; }
}
