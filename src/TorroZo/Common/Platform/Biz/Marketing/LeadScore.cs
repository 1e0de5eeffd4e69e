namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A lead's score with one merchant, its grade (A to F) and engagement.</summary>
public class LeadScore : BaseEntity
{
    public DbObjectId LeadId { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public int TotalScore { get; set; }
    public string ScoreBreakdownJson { get; set; } = "{}";
    public string Grade { get; set; } = string.Empty;
    public string? QualificationStatus { get; set; }
    public DateTime? LastActivityUtc { get; set; }
    public DateTime? LastScoreChangeUtc { get; set; }
    public EngagementLevel EngagementLevel { get; set; }
    public string? NextActionRecommended { get; set; }
}
