namespace TorroZo.Biz.Finance;

/// <summary>The rate the state machine derived for a commission record, with the counters and rates it rests on.</summary>
public sealed class CommissionRateDecision
{
    public decimal AppliedRate { get; init; }
    public decimal? InitialRate { get; init; }
    public decimal? AppliedCapRate { get; init; }
    public int DecaySteps { get; init; }
    public int EscalationEventCount { get; init; }
    public int EscalationCycleEventCount { get; init; }
    public decimal EscalationPremium { get; init; }
    public bool HasB2cAudience { get; init; }
    public bool HasB2bAudience { get; init; }
    public bool CountersReset { get; init; }
    public DateTime EvaluatedAtUtc { get; init; }
}
