/*
 * Holds a resolved Redis host, port and password, and exposes only whether a password is set. A
 * null or empty password counts as anonymous, while a whitespace-only password counts as
 * password-protected.
 */
namespace TorroZo.Services.Platform.Caching;

/// <summary>
/// A Redis endpoint, already resolved from configuration.
/// </summary>
/// <param name="Host">Server host name or address.</param>
/// <param name="Port">Server port.</param>
/// <param name="Password">
/// Redis <c>AUTH</c> password, or an empty string when the server is anonymous on that DB. This value
/// is left out of <see cref="ToString"/>.
/// </param>
public sealed record RedisEndpoint(string Host, int Port, string Password)
{
    /// <summary>The Redis wire default.</summary>
    public const int DefaultPort = 6379;

    /// <summary>How this endpoint authenticates, <em>without</em> revealing the password.</summary>
    public RedisAuthMode AuthMode => string.IsNullOrEmpty(Password)
        ? RedisAuthMode.Anonymous
        : RedisAuthMode.PasswordProtected;

    /// <inheritdoc />
    public override string ToString()
    {
        // Replaces the ToString that records generate, which would print every positional property
        // including Password; AuthMode is shown in its place.
        return $"{nameof(RedisEndpoint)} {{ Host = {Host}, Port = {Port}, AuthMode = {AuthMode} }}";
    }
}
