namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>
/// One page (from 1) of a merchant's customer groups: a search in name or description, active or
/// inactive only, sorted by "name" or "description", "asc" or "desc".
/// </summary>
public class CustomerGroupSearchParams
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? SortBy { get; set; }
    public string? SortOrder { get; set; }
    public string? Search { get; set; }
    public bool? IsActive { get; set; }
}
