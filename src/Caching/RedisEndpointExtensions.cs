namespace TorroZo.Services.Platform.Caching;

/// <summary>
/// Connection-string parser for the Redis startup probe.
/// </summary>
public static class RedisEndpointExtensions
{
    /// <summary>
    /// Parses a StackExchange.Redis connection string into an endpoint descriptor.
    /// Handles URI format (redis://[password@]host[:port]) and CSV format (host,password=...,ssl=...).
    /// </summary>
    public static bool TryParse(this string? connectionString,
        out RedisEndpoint endpoint, out string error)
    {
        // Both outputs are set first, so every false return leaves a defined placeholder endpoint.
        endpoint = new RedisEndpoint(string.Empty, RedisEndpoint.DefaultPort, null);
        error = string.Empty;

        var cs = connectionString?.Trim();
        if (string.IsNullOrEmpty(cs))
        {
            error = "connection string is empty (configure torrozo:data:redis:platform)";
            return false;
        }

        // Strip optional URI scheme prefix (redis:// or rediss://).
        if (cs.StartsWith("redis://", StringComparison.OrdinalIgnoreCase) ||
            cs.StartsWith("rediss://", StringComparison.OrdinalIgnoreCase))
        {
            var schemeEnd = cs.IndexOf("://", StringComparison.Ordinal) + 3;
            cs = cs[schemeEnd..];
            // Extract URI password before splitting segments.
            var atIdx = cs.IndexOf('@');
            if (atIdx >= 0)
            {
                var userInfo = cs[..atIdx];
                cs = cs[(atIdx + 1)..];
                // The password is the user info after its first colon, or the whole user info when
                // there is no colon (IndexOf gives -1, so the slice starts at 0). :secret@h,
                // user:secret@h and secret@h all give secret.
                var uriPassword = userInfo[(userInfo.IndexOf(':') + 1)..];
                if (uriPassword.Length > 0)
                    endpoint = endpoint with { Password = uriPassword };
            }
        }

        // Split on commas to handle `host:port,key=value,...` format.
        var segments = cs.Split(',');
        var hostSegment = segments[0].Trim();
        if (hostSegment.Length == 0)
        {
            error = "connection string has no host segment";
            return false;
        }

        // Parse host:port from first segment.
        var host = hostSegment;
        var port = RedisEndpoint.DefaultPort;
        var lastColon = hostSegment.LastIndexOf(':');
        // A colon at index 0 is not treated as a port separator. Example: cache:6380,password=x
        // gives host cache and port 6380, while a port outside 1 to 65535 fails.
        if (lastColon > 0)
        {
            var portStr = hostSegment[(lastColon + 1)..];
            if (!int.TryParse(portStr, out port) || port <= 0 || port > 65535)
            {
                error = $"invalid port '{portStr}'";
                return false;
            }
            host = hostSegment[..lastColon];
        }

        if (host.Length == 0)
        {
            error = "connection string has empty host";
            return false;
        }

        // Parse CSV directives from remaining segments.
        var password = endpoint.Password;
        // Only password= is honored. A later non-empty value overrides an earlier one and any URI
        // password, while password= with nothing after it is ignored.
        foreach (var segment in segments.Skip(1))
        {
            var kv = segment.Trim();
            // Only the `password=...` directive is used.
            if (kv.StartsWith("password=", StringComparison.OrdinalIgnoreCase))
            {
                var val = kv["password=".Length..];
                if (val.Length > 0) password = val;
            }
        }

        endpoint = new RedisEndpoint(host, port, password);
        return true;
    }
}
