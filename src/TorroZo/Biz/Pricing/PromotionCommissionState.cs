namespace TorroZo.Biz.Pricing;

/// <summary>The derived commission state of a promoted product: the rate its decay and escalation counters give.</summary>
public readonly record struct PromotionCommissionState(decimal AppliedRate);
