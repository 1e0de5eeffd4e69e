namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One page of marketing automations, with how many match in all.</summary>
public class PagedMarketingAutomationResult
{
    public List<MarketingAutomationSummary> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
