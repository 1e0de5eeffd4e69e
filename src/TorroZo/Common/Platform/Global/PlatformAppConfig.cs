using TorroZo.Biz.Slm;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme;

namespace TorroZo.Common.Platform.Global;

/// <summary>
/// The platform's settings: the shared ones and the SLM configuration (nexus:slm).
/// </summary>
public class PlatformAppConfig : BaseAppConfig, ISlmConfigProvider
{
    public SlmConfig Slm { get; set; } = new();

    /// <summary>The Restme host whose "default" cache provider is the Redis cache.</summary>
    public IRestme? RedisCache { get; set; }

    /// <summary>Where <see cref="LogInformation"/> writes; the program sets it at start.</summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;

    public void LogInformation(string template, params object[] args) => Logger.LogInformation(template, args);
}
