namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One page of lead-nurturing campaigns, with how many match in all.</summary>
public class PagedLeadNurturingCampaignsResult
{
    public List<LeadNurturingCampaignResponse> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
