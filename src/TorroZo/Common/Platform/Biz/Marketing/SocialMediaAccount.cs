namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A social network account linked to a merchant, with its access token.</summary>
public class SocialMediaAccount : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public SocialMediaPlatform Platform { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountHandle { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public bool IsConnected { get; set; }
    public DateTime? TokenExpiresUtc { get; set; }
    public string? ProfileImageUrl { get; set; }
}
