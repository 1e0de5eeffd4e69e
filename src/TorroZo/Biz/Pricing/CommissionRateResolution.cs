using TorroZo.Biz.OmniChannel;

namespace TorroZo.Biz.Pricing;

/// <summary>The commission rate resolved for a sale, who the sale is attributed to, and how the rate was chosen.</summary>
public sealed record CommissionRateResolution(decimal Rate, AttributionClass AttributionClass, CommissionRateBasis Basis);
