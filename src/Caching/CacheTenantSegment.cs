/*
 * Wraps a tenant id so that it reaches CacheKeyFormat.Compose only after the shared tenant-scope
 * check, either through From (TenantScopeValue.Require) or TryFrom (TenantScopeValue.IsPresent).
 * Equality and hashing are ordinal, so two segments compare exactly as the key text they produce.
 */
using TorroZo.Common.Platform.Tenancy;

namespace TorroZo.Services.Platform.Caching;

/// <summary>
/// The tenant-scoping segment of a cache key.
///
/// Its constructor is private, so <em>every tenant-rooted key passes through
/// <see cref="From"/> or <see cref="TryFrom"/>, where the empty value is rejected once</em> — no
/// composition call site can build a key under a blank tenant.
/// </summary>
public readonly struct CacheTenantSegment : System.IEquatable<CacheTenantSegment>
{
    private CacheTenantSegment(string value)
    {
        Value = value;
    }

    /// <summary>The validated segment (<c>{tenantId}</c>). Never empty.</summary>
    public string Value
    {
        get;
    }

    /// <summary>
    /// Captures a tenant id as a key segment.
    /// </summary>
    /// <remarks>
    /// <see cref="TenantScopeValue.Require"/> applies the shared empty-scope rule, so it is enforced
    /// wherever a tenant-rooted key is composed — one check, not one per caller.
    /// </remarks>
    public static CacheTenantSegment From(string tenantId, string parameterName = "tenantId")
    {
        // Stores whatever Require returns, whereas TryFrom stores the raw id it was given.
        return new CacheTenantSegment(TenantScopeValue.Require(tenantId, parameterName));
    }

    /// <summary>Whether a tenant id is usable as a key segment, per <see cref="TenantScopeValue.IsPresent"/>.</summary>
    public static bool TryFrom(string? tenantId, out CacheTenantSegment segment)
    {
        if (!TenantScopeValue.IsPresent(tenantId))
        {
            // On failure the out value is the default struct, whose Value is null, so callers must
            // check the return value before using the segment.
            segment = default;
            return false;
        }

        segment = new CacheTenantSegment(tenantId!);
        return true;
    }

    public bool Equals(CacheTenantSegment other)
    {
        // Ordinal comparison makes "T1" and "t1" different segments, just as the keys built from
        // them differ.
        return string.Equals(Value, other.Value, System.StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is CacheTenantSegment other && Equals(other);
    }

    public override int GetHashCode()
    {
        return System.StringComparer.Ordinal.GetHashCode(Value);
    }

    public static bool operator ==(CacheTenantSegment left, CacheTenantSegment right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(CacheTenantSegment left, CacheTenantSegment right)
    {
        return !left.Equals(right);
    }
}
