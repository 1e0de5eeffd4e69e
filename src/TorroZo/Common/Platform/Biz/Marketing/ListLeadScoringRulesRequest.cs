/*
 * Filters lead-scoring rules by an optional category and active flag, and picks one page (page 1
 * with 20 rules unless set).
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which lead-scoring rules to list.</summary>
public class ListLeadScoringRulesRequest
{
    public LeadScoringRuleCategory? Category { get; set; }
    public bool? IsActive { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
