using TorroZo.Biz.OmniChannel;
using TorroZo.Biz.Pricing;

namespace TorroZo.Biz.Finance;

/// <summary>
/// The commission decay and escalation rules of promotion sales (BR-17-005..010). A promoted product
/// starts at its audience's initial rate (B2c when it has sold to consumers, else B2b); each settled
/// sale decays the rate one step, down to a floor; each refund or complaint since the last reset adds
/// a premium, and the rate never exceeds the cap above the initial rate. A product with no activity
/// for <see cref="InactivityWindow"/> has its decay and cycle counters reset.
/// </summary>
public class CommissionStateMachine : ISingletonService
{
    public const decimal B2cInitialRate = 0.10m;
    public const decimal B2bInitialRate = 0.08m;
    public const decimal DecayStepRate = 0.005m;
    public const int MaxDecaySteps = 10;
    public const decimal EscalationPremiumPerEvent = 0.01m;
    /// <summary>How far above the initial rate escalation may take the rate.</summary>
    public const decimal CapAboveInitialRate = 0.02m;
    public static readonly TimeSpan InactivityWindow = TimeSpan.FromDays(90);

    /// <summary>Whether the record has been idle for the inactivity window by <paramref name="occurredAtUtc"/>; never for a record without activity.</summary>
    public static bool IsInactive(DateTime? lastActivityAt, DateTime occurredAtUtc)
        => lastActivityAt is { } last && occurredAtUtc - last >= InactivityWindow;

    /// <summary>Whether the channel (by name, any case) and sub-source are the promotion charge base.</summary>
    public static bool IsPromotionChargeBase(string channel, string subSource)
        => string.Equals(channel?.Trim(), nameof(SalesChannelType.Marketplace), StringComparison.OrdinalIgnoreCase)
           && CommissionRateResolver.IsPromotionChargeBase(SalesChannelType.Marketplace, subSource);

    public CommissionRateDecision RateFor(CommissionSaleState state, PromotionSaleAudience? saleAudience, bool countersReset)
    {
        var hasB2c = state.HasB2cAudience || saleAudience == PromotionSaleAudience.B2c;
        var hasB2b = state.HasB2bAudience || saleAudience == PromotionSaleAudience.B2b;
        var initialRate = hasB2c || !hasB2b ? B2cInitialRate : B2bInitialRate;
        var decayedRate = initialRate - Math.Min(state.DecaySteps, MaxDecaySteps) * DecayStepRate;
        var premium = state.EscalationCycleEventCount * EscalationPremiumPerEvent;
        var capRate = initialRate + CapAboveInitialRate;
        return new CommissionRateDecision
        {
            AppliedRate = Math.Min(decayedRate + premium, capRate),
            InitialRate = initialRate,
            AppliedCapRate = capRate,
            DecaySteps = state.DecaySteps,
            EscalationEventCount = state.EscalationEventCount,
            EscalationCycleEventCount = state.EscalationCycleEventCount,
            EscalationPremium = premium,
            HasB2cAudience = hasB2c,
            HasB2bAudience = hasB2b,
            CountersReset = countersReset,
            EvaluatedAtUtc = DateTime.UtcNow
        };
    }
}
