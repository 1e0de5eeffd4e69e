/*
 * Filters lead-nurturing campaigns by an optional status and picks one page, 20 campaigns to a
 * page by default.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which lead-nurturing campaigns to list.</summary>
public class ListLeadNurturingCampaignsRequest
{
    public CampaignStatus? Status { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
