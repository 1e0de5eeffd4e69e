namespace TorroZo.Common.Security;

/// <summary>
/// The tenant and user the current call acts for.
/// </summary>
public interface ITenantContext
{
    string? TenantId { get; }

    string? UserId { get; }

    /// <summary>Whether a tenant is known.</summary>
    bool IsValid { get; }
}
