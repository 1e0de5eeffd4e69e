/*
 * Defines the Redis auth modes and probe failure kinds. An unset field of either enum reads as its
 * first member, Anonymous or None.
 */
using TorroZo.Common.Platform.Caching;

namespace TorroZo.Services.Platform.Caching;

public enum RedisAuthMode
{
    Anonymous,
    PasswordProtected
}

public enum RedisProbeFailure
{
    None,
    Misconfigured,
    Unreachable,
    MissingPassword,
    PasswordRejected,
    UnexpectedResponse
}
