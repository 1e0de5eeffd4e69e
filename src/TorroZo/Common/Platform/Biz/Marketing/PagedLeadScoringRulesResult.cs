namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One page of lead-scoring rules, with how many match in all.</summary>
public class PagedLeadScoringRulesResult
{
    public List<LeadScoringRuleResponse> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
