/*
 * Returns a LeadScore to a caller with string ids and its breakdown as a dictionary of string keys
 * to int scores, where the entity keeps it as JSON text; EngagementLevel left unset is Low.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A lead's score, grade and engagement.</summary>
public class GetLeadScoreResponse
{
    public string Id { get; set; } = string.Empty;
    public string LeadId { get; set; } = string.Empty;
    public int TotalScore { get; set; }
    public Dictionary<string, int> ScoreBreakdown { get; set; } = [];
    public string Grade { get; set; } = string.Empty;
    public string? QualificationStatus { get; set; }
    public DateTime? LastActivityUtc { get; set; }
    public EngagementLevel EngagementLevel { get; set; }
    public string? NextActionRecommended { get; set; }
}
