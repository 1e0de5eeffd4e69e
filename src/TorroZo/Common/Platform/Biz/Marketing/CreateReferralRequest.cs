namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Whom a customer refers.</summary>
public class CreateReferralRequest
{
    public string ReferredEmail { get; set; } = string.Empty;
}
