/*
 * Picks the address used for the per-address counters. With no trusted proxies configured it
 * returns the connection's remote address and ignores forwarding headers. With proxies configured
 * it appends the remote address to the X-Forwarded-For chain and walks right to left, returning
 * the first parsed entry that is not in the trusted set. The trusted set is parsed once in the
 * constructor and never changes afterwards.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Security.RateLimiting;

/// <summary>
/// Resolves the true client IP from the HTTP context.
///
/// By default (empty <see cref="AuthenticationRateLimitOptions.TrustedProxyNetworks"/>) the raw
/// remote IP is used and <c>X-Forwarded-For</c> is ignored.
///
/// When proxy networks are configured, walks the XFF chain right-to-left and returns the
/// first entry that is NOT in a trusted network — the last hop actually added by the trusted
/// edge proxy.
/// </summary>
public sealed class ClientIpResolver
{
    /// <summary>
    /// Null when no proxies were configured or none of the configured entries parsed as an address.
    /// </summary>
    private readonly IPAddress[]? _trustedNetworks;

    /// <summary>Prefix length for each entry of <see cref="_trustedNetworks"/>, index for index.</summary>
    private readonly int[]? _trustedPrefixLengths;

    /// <summary>Constructs the resolver from the supplied options.</summary>
    public ClientIpResolver(
        AuthenticationRateLimitOptions   options,
        ILogger<ClientIpResolver>        logger)
    {
        if (options  == null) throw new ArgumentNullException(nameof(options));
        if (logger   == null) throw new ArgumentNullException(nameof(logger));

        _trustedNetworks = ParseTrustedNetworks(options.TrustedProxyNetworks);
        _trustedPrefixLengths = ParsePrefixLengths(options.TrustedProxyNetworks);
    }

    /// <summary>
    /// Resolves the effective client IP from <paramref name="context"/>.
    /// Returns <c>null</c> when the remote address is unavailable.
    /// </summary>
    public IPAddress? Resolve(HttpContext context)
    {
        if (context == null) return null;

        var remote = context.Connection.RemoteIpAddress;
        if (remote == null) return null;

        // Without trusted proxies configured, ignore XFF entirely.
        if (_trustedNetworks == null || _trustedNetworks.Length == 0)
            return remote;

        // With proxies configured: walk XFF right-to-left.
        var xffHeader = context.Request.Headers["X-Forwarded-For"];
        // Only the first X-Forwarded-For header value is read; any further header lines are
        // ignored.
        if (xffHeader.Count == 0 || string.IsNullOrWhiteSpace(xffHeader[0]))
            return remote;

        // Parse chain: [client, proxy1, proxy2, ..., remote]
        var chain = xffHeader[0]!
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (chain.Length == 0) return remote;

        // The extra slot holds the remote address; entries that fail to parse stay null and are
        // skipped during the walk.
        var ips = new IPAddress?[chain.Length + 1];
        for (var i = 0; i < chain.Length; i++)
            IPAddress.TryParse(chain[i], out ips[i]);
        ips[^1] = remote; // last hop is the actual connection remote

        for (var i = ips.Length - 1; i >= 0; i--)
        {
            var candidate = ips[i];
            if (candidate != null && !IsTrusted(candidate))
                return candidate;
        }

        // Reached when every parsed entry is trusted, and it returns the leftmost parsed address.
        return ips.FirstOrDefault(a => a != null);
    }

    // ── Private helpers ─────────────────────────────────────────────────────

    private bool IsTrusted(IPAddress address)
    {
        if (_trustedNetworks == null || _trustedPrefixLengths == null) return false;
        for (var i = 0; i < _trustedNetworks.Length; i++)
        {
            // Matching compares the leading prefix bits; an entry without a prefix length must
            // match the address exactly.
            if (IsInNetwork(address, _trustedNetworks[i], _trustedPrefixLengths[i]))
                return true;
        }
        return false;
    }

    private static IPAddress[]? ParseTrustedNetworks(string[]? networks)
    {
        if (networks == null || networks.Length == 0) return null;
        var parsed = networks
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => TryParseNetwork(s, out var ip, out _) ? ip : null)
            .Where(ip => ip != null)
            .Cast<IPAddress>()
            .ToArray();
        // Returns null instead of an empty array, so Resolve's single null-or-empty check covers
        // both cases.
        return parsed.Length > 0 ? parsed : null;
    }

    private static int[]? ParsePrefixLengths(string[]? networks)
    {
        if (networks == null || networks.Length == 0) return null;
        return networks
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => TryParseNetwork(s, out _, out var len) ? len : -1)
            .Where(len => len >= 0)
            .ToArray();
    }

    private static bool TryParseNetwork(string s, out IPAddress? address, out int prefixLength)
    {
        prefixLength = -1;
        var parts = s.Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0].Trim(), out address))
        {
            address = null;
            return false;
        }
        var max = address.GetAddressBytes().Length * 8;
        if (parts.Length == 1)
        {
            prefixLength = max;
            return true;
        }
        if (!int.TryParse(parts[1].Trim(), out var len) || len < 0 || len > max)
        {
            address = null;
            return false;
        }
        prefixLength = len;
        return true;
    }

    private static bool IsInNetwork(IPAddress address, IPAddress network, int prefixLength)
    {
        if (address.AddressFamily != network.AddressFamily) return false;
        var a = address.GetAddressBytes();
        var n = network.GetAddressBytes();
        for (var i = 0; i < a.Length && prefixLength > 0; i++, prefixLength -= 8)
        {
            var mask = prefixLength >= 8 ? 0xFF : 0xFF << (8 - prefixLength);
            if ((a[i] & mask) != (n[i] & mask)) return false;
        }
        return true;
    }
}
