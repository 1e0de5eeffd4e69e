namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>What a price is for: a standard sale, or a trial (a subscription ordered at it starts with a trial).</summary>
public enum PricePurpose
{
    Standard,
    Trial
}
