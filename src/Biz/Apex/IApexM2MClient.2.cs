using TorroZo.Biz.Apex;

namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>
/// Platform-app-level wrapper around the platform's Apex-bound M2M connector.
/// Results carry an <see cref="ApexM2MCallOutcome"/> so callers can tell an
/// unreachable Apex apart from a definitive answer.
/// </summary>
public interface IApexM2MClient
{
    /// <summary>True when a complete connector configuration is present.</summary>
    bool IsConfigured { get; }

    /// <summary>Submit a merchant provisioning request.</summary>
    Task<ApexM2MCallResult<ApexProvisioningSubmission>> SubmitMerchantProvisioningAsync(
        ApexMerchantProvisioningRequest request,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>Poll the status endpoint Apex returned on submission.</summary>
    Task<ApexM2MCallResult<ApexProvisioningStatus>> GetProvisioningStatusAsync(
        string statusUrl,
        CancellationToken cancellationToken = default);
}
