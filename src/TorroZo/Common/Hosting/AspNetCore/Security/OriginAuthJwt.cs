using Microsoft.IdentityModel.Tokens;

namespace TorroZo.Common.Hosting.AspNetCore.Security;

/// <summary>How tokens signed by Origin Auth are checked.</summary>
public static class OriginAuthJwtDefaults
{
    /// <summary>Origin signs with RSA keys.</summary>
    public static readonly string[] ValidAlgorithms = [SecurityAlgorithms.RsaSha256];
}

/// <summary>Reads Origin's key set (a JWKS document).</summary>
public static class OriginAuthJwks
{
    public static IEnumerable<SecurityKey> Parse(string jwksDocument) => new JsonWebKeySet(jwksDocument).GetSigningKeys();
}
