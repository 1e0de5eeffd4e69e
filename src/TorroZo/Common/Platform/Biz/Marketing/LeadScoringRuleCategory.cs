namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>What kind of signal a lead-scoring rule scores.</summary>
public enum LeadScoringRuleCategory
{
    Demographic,
    Behavioral,
    Engagement
}
