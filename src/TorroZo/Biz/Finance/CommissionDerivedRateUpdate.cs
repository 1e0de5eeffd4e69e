namespace TorroZo.Biz.Finance;

/// <summary>
/// The derived rate of a commission record and the counters it was computed from; it is written only
/// while the stored counters are still those. A null initial rate leaves the stored one.
/// </summary>
public sealed record CommissionDerivedRateUpdate(
    DbObjectId ProductId,
    string VariantId,
    int DecaySteps,
    int EscalationEventCount,
    bool HasB2cAudience,
    bool HasB2bAudience,
    decimal? InitialRate,
    decimal? AppliedCapRate,
    decimal EscalationPremium,
    int EscalationCycleEventCount,
    decimal AppliedRate,
    DateTime EvaluatedAtUtc);
