namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A referral of one person by a customer.</summary>
public class ReferralResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId ReferrerId { get; set; }
    public string ReferredEmail { get; set; } = string.Empty;
    public ReferralStatus Status { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
