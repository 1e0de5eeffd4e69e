using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TorroZo.Biz.Slm;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme;

namespace TorroZo.Common.Platform.Global;

/// <summary>
/// The platform's settings: the shared ones, the SLM configuration (nexus:slm) and Origin Auth
/// (nexus:originAuth); it also writes the platform's own log lines.
/// </summary>
public class PlatformAppConfig : BaseAppConfig, ISlmConfigProvider, IOriginAuthConfigProvider
{
    public SlmConfig Slm { get; set; } = new();

    public OriginAuthConfig OriginAuth { get; set; } = new();

    /// <summary>The token-signing settings (torrozo:auth) under the name the sign-in code reads.</summary>
    public AuthConfig? AuthenticationConfig => AuthConfig;

    /// <summary>Where the log lines go; the program sets it from its logging.</summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>The Restme host whose "default" cache provider is the Redis cache.</summary>
    public IRestme? RedisCache { get; set; }

    public void LogInformation(string template, params object[] args) => Logger.LogInformation(template, args);

    public void LogWarning(string message) => Logger.LogWarning("{Message}", message);

    public void LogError(string message, Exception? exception = null) => Logger.LogError(exception, "{Message}", message);
}
