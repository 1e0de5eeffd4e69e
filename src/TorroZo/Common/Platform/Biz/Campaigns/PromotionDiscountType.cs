namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>How a promotion discounts: a percent of the cart, a fixed amount, or free shipping.</summary>
public enum PromotionDiscountType
{
    Percentage,
    FixedAmount,
    FreeShipping
}
