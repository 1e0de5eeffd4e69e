/*
 * Returns a linked account's name, handle, network, connection state and token expiry, but not the
 * AccessToken or OwnerMerchantId that SocialMediaAccount holds.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A linked social network account, without its token.</summary>
public class SocialMediaAccountResponse
{
    public string Id { get; set; } = string.Empty;
    public SocialMediaPlatform Platform { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountHandle { get; set; } = string.Empty;
    public string? ProfileImageUrl { get; set; }
    public bool IsConnected { get; set; }
    public DateTime? TokenExpiresUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
