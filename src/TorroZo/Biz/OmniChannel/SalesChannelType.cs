namespace TorroZo.Biz.OmniChannel;

/// <summary>The family of a sales channel.</summary>
public enum SalesChannelType
{
    Unknown,
    Marketplace
}
