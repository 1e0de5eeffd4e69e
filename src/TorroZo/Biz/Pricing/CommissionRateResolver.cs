using TorroZo.Biz.OmniChannel;

namespace TorroZo.Biz.Pricing;

/// <summary>
/// Chooses the commission rate of a sale (BR-17-002, BR-17-004). The sub-source decides the
/// attribution: only the Marketplace channel's <c>promotion</c> sub-source is a charged,
/// platform-attributed sale; any other sub-source (e.g. an ads campaign) is merchant-reported. A
/// platform-attributed sale with a derived promotion state takes that state's rate; every other sale
/// takes its channel family's default rate.
/// </summary>
public class CommissionRateResolver : ISingletonService
{
    /// <summary>The sub-source of a charged promotion sale.</summary>
    public const string PromotionSubSource = "promotion";

    /// <summary>The default rate of the Marketplace family; other families carry no platform commission.</summary>
    public const decimal MarketplaceDefaultRate = 0.05m;

    public CommissionRateResolution Resolve(CommissionRateQuery query)
    {
        var attribution = IsPromotionChargeBase(query.Channel, query.SubSource)
            ? AttributionClass.PlatformAttributed
            : AttributionClass.MerchantReported;
        if (attribution == AttributionClass.PlatformAttributed && query.PromotionState is { } state)
            return new CommissionRateResolution(state.AppliedRate, attribution, CommissionRateBasis.PromotionState);
        var channelDefault = query.Channel == SalesChannelType.Marketplace ? MarketplaceDefaultRate : 0m;
        return new CommissionRateResolution(channelDefault, attribution, CommissionRateBasis.ChannelDefault);
    }

    /// <summary>Whether a sale is on the promotion charge base: the Marketplace channel with the promotion sub-source (any case).</summary>
    public static bool IsPromotionChargeBase(SalesChannelType channel, string? subSource)
        => channel == SalesChannelType.Marketplace
           && string.Equals(subSource?.Trim(), PromotionSubSource, StringComparison.OrdinalIgnoreCase);
}
