namespace TorroZo.Biz.Billing;

/// <summary>
/// The tenant-scoped runtime entitlement seam.
/// </summary>
public interface ITenantEntitlementService
{
    /// <summary>
    /// Answers whether <paramref name="tenantId"/> may perform a (possibly
    /// quantified) operation of the given kind. Returns an
    /// <see cref="EntitlementCheckResult"/> whose
    /// <see cref="EntitlementCheckResult.EffectiveState"/> is
    /// <see cref="EntitlementState.Allowed"/>, <see cref="EntitlementState.Denied"/>
    /// or <see cref="EntitlementState.Unknown"/>.
    /// </summary>
    /// <param name="tenantId">The caller's trusted tenant context — never a
    /// request field a caller could flip to target another tenant.</param>
    /// <param name="kind">The <see cref="EntitlementKind"/> guarded.</param>
    /// <param name="requestedAmount">Amount being added for quantified checks.</param>
    /// <param name="cancellationToken">Cancels the shared-state reads.</param>
    Task<EntitlementCheckResult> CheckAsync(
        string tenantId,
        EntitlementKind kind,
        decimal requestedAmount,
        CancellationToken cancellationToken = default);
}
