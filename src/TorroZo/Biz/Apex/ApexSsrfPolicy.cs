namespace TorroZo.Biz.Apex;

/// <summary>The verdict of <see cref="ApexSsrfPolicy"/> on one outbound URL.</summary>
public sealed record ApexOutboundUrlValidation(bool IsAllowed, Uri? ValidatedUri, string? RejectionReason)
{
    public static ApexOutboundUrlValidation Allow(Uri uri) => new(true, uri, null);

    public static ApexOutboundUrlValidation Reject(string reason) => new(false, null, reason);
}

/// <summary>
/// Screens every URL the Apex client is about to call: it must be absolute, https (or http when the
/// options allow it), carry no user info, and be on an origin the options configure (the base URL or
/// the token endpoint), so a status URL handed back by Apex cannot send the client anywhere else.
/// </summary>
public static class ApexSsrfPolicy
{
    public static ApexOutboundUrlValidation ValidateOutboundUrl(string? url, ApexIntegrationOptions options)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return ApexOutboundUrlValidation.Reject("URL is missing or not absolute.");
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && options.AllowInsecureHttp))
            return ApexOutboundUrlValidation.Reject($"Scheme '{uri.Scheme}' is not allowed.");
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return ApexOutboundUrlValidation.Reject("URLs carrying credentials are not allowed.");

        var allowed = new[] { options.BaseUrl, options.TokenEndpoint }
            .Select(u => Uri.TryCreate(u, UriKind.Absolute, out var configured) ? configured : null)
            .Any(c => c != null && Uri.Compare(c, uri, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) == 0);
        return allowed
            ? ApexOutboundUrlValidation.Allow(uri)
            : ApexOutboundUrlValidation.Reject($"Host '{uri.Authority}' is not a configured Apex origin.");
    }
}
