namespace TorroZo.Services.Platform.Biz.Billing;

/// <summary>
/// Resolves the plan / quota tier a tenant is provisioned on. Request headers,
/// query parameters and request-body fields are never a billing or entitlement
/// authority — a caller cannot buy a larger plan by naming one.
/// </summary>
public interface ITenantTierResolver
{
    /// <summary>
    /// Returns the tenant's current plan code (e.g. "business"), or null when
    /// the tenant has no plan / is unknown. Never derives the plan from a
    /// request-scoped value.
    /// </summary>
    Task<string?> GetPlanAsync(
        string tenantId,
        CancellationToken cancellationToken = default);
}
