using TorroZo.Biz.OmniChannel;

namespace TorroZo.Biz.Pricing;

/// <summary>What a commission rate is asked for: the sale's channel, its sub-source and, for a promotion, its derived state.</summary>
public sealed record CommissionRateQuery(SalesChannelType Channel, string SubSource, PromotionCommissionState? PromotionState)
{
    public static CommissionRateQuery For(SalesChannelType channel, string subSource, PromotionCommissionState? promotionState)
        => new(channel, subSource, promotionState);
}
