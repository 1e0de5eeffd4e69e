using TorroZo.DTOs.Finance;

namespace TorroZo.Biz.Finance;

/// <summary>
/// The commission record of one promoted product variant within a tenant (its <see cref="BaseEntity.Region"/>):
/// the authoritative counters (settled sales as decay steps, escalation events, audiences, last activity)
/// and the rate derived from them.
/// </summary>
public class CommissionSaleState : BaseEntity
{
    public DbObjectId ProductId { get; set; }
    /// <summary>The variant id; empty for the product itself.</summary>
    public string VariantId { get; set; } = string.Empty;
    /// <summary>Promotion sales settled since the last reset, each one decay step.</summary>
    public int DecaySteps { get; set; }
    /// <summary>Escalation events recorded for the product, ever.</summary>
    public int EscalationEventCount { get; set; }
    /// <summary>Escalation events recorded since the last reset.</summary>
    public int EscalationCycleEventCount { get; set; }
    public bool HasB2cAudience { get; set; }
    public bool HasB2bAudience { get; set; }
    public DateTime? LastActivityAt { get; set; }
    /// <summary>The order and event type of each escalation recorded, so that none counts twice.</summary>
    public List<string> EscalationKeys { get; set; } = [];

    public decimal? InitialRate { get; set; }
    public decimal AppliedRate { get; set; }
    public decimal? AppliedCapRate { get; set; }
    public decimal EscalationPremium { get; set; }
    public DateTime? LastEvaluatedAt { get; set; }

    public CommissionSaleStateDto ToDto() => new()
    {
        DecaySteps = DecaySteps,
        EscalationEventCount = EscalationEventCount,
        EscalationCycleEventCount = EscalationCycleEventCount,
        EscalationPremium = EscalationPremium,
        InitialRate = InitialRate,
        AppliedRate = AppliedRate,
        AppliedCapRate = AppliedCapRate,
        HasB2cAudience = HasB2cAudience,
        HasB2bAudience = HasB2bAudience,
        LastEvaluatedAt = LastEvaluatedAt
    };
}
