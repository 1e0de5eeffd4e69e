namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which posts to list: by status, network and campaign.</summary>
public class ListSocialMediaPostsRequest
{
    public PostStatus? Status { get; set; }
    public SocialMediaPlatform? Platform { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
