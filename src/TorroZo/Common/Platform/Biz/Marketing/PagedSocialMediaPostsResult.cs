namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One page of social media posts, with how many match in all.</summary>
public class PagedSocialMediaPostsResult
{
    public List<SocialMediaPostResponse> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
