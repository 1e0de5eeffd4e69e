namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>One page of items, with the count of all the items and of the pages.</summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
}
