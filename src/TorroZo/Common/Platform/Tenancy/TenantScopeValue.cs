using System.Diagnostics.CodeAnalysis;

namespace TorroZo.Common.Platform.Tenancy;

/// <summary>
/// The one rule for a tenant scope value: it must not be null, empty or blank.
/// </summary>
public static class TenantScopeValue
{
    public static bool IsPresent([NotNullWhen(true)] string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>Returns the tenant id, or throws <see cref="ArgumentException"/> when it is blank.</summary>
    public static string Require(string? tenantId, string parameterName)
        => IsPresent(tenantId)
            ? tenantId
            : throw new ArgumentException("A tenant id is required and must not be blank.", parameterName);
}
