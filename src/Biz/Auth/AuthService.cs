/*
 * Authenticates a customer by email and password and issues an HMAC-SHA256 signed JWT. LoginAsync
 * checks the input, looks up the customer by the lowercased username, verifies the stored password
 * hash, reads the token settings from app config, and then calls GenerateJwtToken. It wraps the
 * token with the customer DTO and an expiry time. Blank input, an unknown email and a wrong
 * password all return null alike, while a missing signing key throws instead.
 */
using TorroZo.Biz.Customers;
using TorroZo.Common.Infrastructure;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Auth;
using TorroZo.DTOs.Customers;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace TorroZo.Services.Platform.Biz.Auth;

public class AuthService : IScopedService, IOEliteService, IAuthService
{
    private readonly ICustomerRepository _repository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IAppConfig _appConfig;

    public AuthService(ICustomerRepository repository, IPasswordHasher passwordHasher, IAppConfig appConfig)
    {
        _repository = repository;
        _passwordHasher = passwordHasher;
        _appConfig = appConfig;
    }

    /// <summary>
    /// Returns null for rejected credentials and throws InvalidOperationException only when the JWT
    /// secret is absent.
    /// </summary>
    public async Task<LoginResponseDto?> LoginAsync(LoginRequestDto request)
    {
        // Validate request
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
        {
            return null;
        }

        // Find customer by email (Username field serves as email in this implementation)
        var customer = await _repository.GetByEmailAsync(request.Username.ToLower());
        if (customer == null)
        {
            // Don't reveal whether email exists (security best practice)
            return null;
        }

        // Verify password
        if (!_passwordHasher.VerifyPassword(request.Password, customer.PasswordHash))
        {
            // Same result as email not found (security best practice)
            return null;
        }

        // Fail fast if JWT secret is not configured (security hardening)
        var signingKey = _appConfig.AuthConfig?.JwtSecret;
        // This check runs only after the password has been verified, so a missing secret shows up
        // only on otherwise successful logins.
        if (signingKey == null)
        {
            throw new InvalidOperationException("JWT signing key is not configured. Set TORROZO_AUTH_JWT_SECRET environment variable.");
        }

        // Generate JWT token using configurable settings
        var issuer = _appConfig.AuthConfig?.Issuer ?? "TorroZo";
        var audience = _appConfig.AuthConfig?.Audience ?? "TorroZoAPI";
        // A missing AuthConfig makes the lifted comparison false, as does a value of 0 or less, so
        // these fall back to 60 minutes; a configured -5, for example, yields 60.
        var expirationMinutes = _appConfig.AuthConfig?.AccessTokenExpirationMinutes > 0
            ? _appConfig.AuthConfig.AccessTokenExpirationMinutes
            : 60;

        var token = GenerateJwtToken(customer, signingKey, issuer, audience, expirationMinutes);

        // Map to DTO
        var userDto = customer.ToDto();

        // ExpiresAt is computed apart from the token's own exp claim, so the two can differ by the
        // few moments between the calls.
        return new LoginResponseDto
        {
            Token = token,
            TokenType = "Bearer",
            ExpiresAt = DateTime.UtcNow.AddMinutes(expirationMinutes),
            User = userDto
        };
    }

    /// <summary>
    /// The secret string is UTF-8 encoded as-is into the symmetric key. sub carries the customer
    /// id, and jti gets a fresh GUID on each call.
    /// </summary>
    private static string GenerateJwtToken(Customer customer, string signingKey, string issuer, string audience, int expirationMinutes)
    {
        var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey));
        var credentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

        var claims = new List<Claim>
        {
            new Claim(JwtRegisteredClaimNames.Sub, customer.Id.ToString()),
            new Claim(JwtRegisteredClaimNames.Iss, issuer),
            new Claim(JwtRegisteredClaimNames.Aud, audience),
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            new Claim(JwtRegisteredClaimNames.Iat, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()),
            new Claim("email", customer.Email)
        };

        var token = new JwtSecurityToken(
            issuer: issuer,
            audience: audience,
            claims: claims,
            expires: DateTime.UtcNow.AddMinutes(expirationMinutes),
            signingCredentials: credentials
        );

        // Serializes the signed token to its compact dot-separated string form.
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
