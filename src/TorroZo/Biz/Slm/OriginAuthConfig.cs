namespace TorroZo.Biz.Slm;

/// <summary>Gives the Origin Auth settings (nexus:originAuth).</summary>
public interface IOriginAuthConfigProvider
{
    OriginAuthConfig OriginAuth { get; }
}

/// <summary>Where Origin Auth answers, how its tokens are checked, and the provisioning token it is called with.</summary>
public class OriginAuthConfig
{
    public string? BaseUrl { get; set; }

    /// <summary>The address of Origin's signing keys (JWKS document).</summary>
    public string? JwksUrl { get; set; }

    /// <summary>The issuer Origin's tokens must name.</summary>
    public string? JwtIssuer { get; set; }

    public string? ProvisioningToken { get; set; }

    public DateTime? ProvisioningTokenExpiresAtUtc { get; set; }
}
