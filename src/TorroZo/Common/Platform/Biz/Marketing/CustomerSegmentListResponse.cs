namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One page of a merchant's segments, with how many match in all.</summary>
public class CustomerSegmentListResponse
{
    public List<CustomerSegmentSummary> Segments { get; set; } = [];
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}
