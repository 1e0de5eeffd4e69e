namespace TorroZo.Biz.OmniChannel;

/// <summary>How a commission rate was chosen: the channel family's default, or a promotion's derived state.</summary>
public enum CommissionRateBasis
{
    ChannelDefault,
    PromotionState
}
