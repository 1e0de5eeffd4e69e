namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>What a promotion's recorded usages add up to.</summary>
public class PromotionAnalytics
{
    public DbObjectId PromotionId { get; set; }
    public string Code { get; set; } = string.Empty;
    public int TotalUses { get; set; }
    public int UniqueCustomers { get; set; }
    public decimal TotalDiscountAmount { get; set; }
    public decimal TotalOrderValue { get; set; }
}
