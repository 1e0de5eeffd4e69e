namespace TorroZo.Biz.Shipping;

/// <summary>Where a rate came from; <see cref="LiveApi"/> is another name for <see cref="Live"/>, a carrier's API.</summary>
public enum RateSource
{
    Live,
    LiveApi = Live
}
