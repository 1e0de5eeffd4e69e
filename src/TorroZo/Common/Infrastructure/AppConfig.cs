using TorroZo.Restme;

namespace TorroZo.Common.Infrastructure;

/// <summary>
/// The application settings the services read, built once from the settings file.
/// </summary>
public interface IAppConfig
{
    AuthConfig? AuthConfig { get; }

    DataConfig? DataConfig { get; }

    /// <summary>The Restme host whose "default" queue provider carries the app's messages.</summary>
    IRestme? Queue { get; }
}

/// <summary>The settings every TorroZo application shares.</summary>
public class BaseAppConfig : IAppConfig
{
    public AuthConfig? AuthConfig { get; set; }

    public DataConfig? DataConfig { get; set; }

    /// <summary>The whole settings tree as JSON text, for the settings read by their colon path.</summary>
    public string? JsonConfig { get; set; }

    public IRestme? Queue { get; set; }
}

/// <summary>Signing settings of the tokens the platform issues (torrozo:auth).</summary>
public class AuthConfig
{
    public string? JwtSecret { get; set; }

    public string? Issuer { get; set; }

    public string? Audience { get; set; }

    public int AccessTokenExpirationMinutes { get; set; }
}

/// <summary>Data store connections (torrozo:data).</summary>
public class DataConfig
{
    /// <summary>The Redis connection string (torrozo:data:redis:platform).</summary>
    public string? RedisConnectionString { get; set; }
}
