namespace TorroZo.Biz.Apex;

/// <summary>
/// One request to set a merchant up for payments at Apex: the terms the merchant accepted, where
/// the setup stands, and the references Apex gave back (request id, status URL, Apex merchant id).
/// </summary>
public class MerchantPaymentSetupRequest : BaseEntity
{
    public string MerchantId { get; set; } = string.Empty;

    public MerchantProvisioningState State { get; set; }

    public bool TermsAccepted { get; set; }

    public string? TermsVersion { get; set; }

    public DateTime? TermsAcceptedAtUtc { get; set; }

    public string? IdempotencyKey { get; set; }

    /// <summary>Waiting for Apex to be configured or reachable; the resume run submits it again.</summary>
    public bool QueuedForResume { get; set; }

    public bool Terminal { get; set; }

    public string? ProvisioningRequestId { get; set; }

    public string? StatusUrl { get; set; }

    public string? ApexMerchantId { get; set; }

    public DateTime? LastSyncedAtUtc { get; set; }

    public string? FailureReason { get; set; }
}
