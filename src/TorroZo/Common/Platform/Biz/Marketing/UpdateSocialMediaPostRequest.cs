namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The post fields to change; a null field stays as it is.</summary>
public class UpdateSocialMediaPostRequest
{
    public string? Content { get; set; }
    public List<string>? MediaUrls { get; set; }
    public List<SocialMediaPlatform>? Platforms { get; set; }
    public DateTime? ScheduledPublishUtc { get; set; }
    public PostStatus? Status { get; set; }
}
