namespace TorroZo.Biz.Finance;

/// <summary>Who a promotion sale was made to: a consumer or a business.</summary>
public enum PromotionSaleAudience
{
    B2c,
    B2b
}
