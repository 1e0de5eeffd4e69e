/*
 * Tests customer login and password hashing through IAuthService. StartWithCustomerAsync builds a
 * host from the given settings and stores one customer whose hash comes from the host's
 * IPasswordHasher, so login verifies against that same hasher. Issued tokens are checked
 * independently with JwtSecurityTokenHandler using the same secret, issuer and audience.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Biz.Customers;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Auth;
using TorroZo.Services.Platform.Biz;
using TorroZo.Services.Platform.Biz.Auth;

namespace Platform.Tests;

public class AuthTests
{
    /// <summary>
    /// HMAC-SHA256 signing through Microsoft.IdentityModel needs a key of at least 256 bits, hence
    /// a secret of 32 or more bytes.
    /// </summary>
    private const string Secret = "a-test-signing-secret-of-at-least-32-bytes";

    private static async Task<(IAuthService Auth, Customer Customer)> StartWithCustomerAsync(params (string, string?)[] settings)
    {
        var services = PlatformTestHost.Start(settings);
        var customer = await services.GetRequiredService<ICustomerRepository>().CreateAsync(new Customer
        {
            Email = "ann@shop.test",
            PasswordHash = services.GetRequiredService<IPasswordHasher>().HashPassword("pa55word")
        });
        return (services.GetRequiredService<IAuthService>(), customer);
    }

    [Fact]
    public async Task A_customer_with_the_right_password_gets_a_signed_token_with_its_claims()
    {
        var (auth, customer) = await StartWithCustomerAsync(("TORROZO_AUTH_JWT_SECRET", Secret));

        // The mixed-case username still matches the stored lowercase email, so email lookup
        // ignores case.
        var login = await auth.LoginAsync(new LoginRequestDto { Username = "Ann@Shop.test", Password = "pa55word" });

        Assert.Equal(("Bearer", customer.Id.ToString(), "ann@shop.test"), (login!.TokenType, login.User.Id, login.User.Email));
        // ValidateToken throws if the signature, issuer, audience or lifetime fails to check,
        // which fails the test without an explicit assert.
        new JwtSecurityTokenHandler().ValidateToken(login.Token, new TokenValidationParameters
        {
            ValidIssuer = "TorroZo",
            ValidAudience = "TorroZoAPI",
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Secret))
        }, out var validated);
        var token = (JwtSecurityToken)validated;
        Assert.Equal(customer.Id.ToString(), token.Subject);
        Assert.Equal("ann@shop.test", token.Claims.Single(c => c.Type == "email").Value);
        Assert.Single(token.Claims, c => c.Type == "jti");
        // With no lifetime setting the token lasts about an hour; the one-minute margin on each
        // side absorbs clock drift during the test.
        Assert.InRange(token.ValidTo, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
    }

    [Theory]
    [InlineData("ann@shop.test", "wrong")]
    [InlineData("bob@shop.test", "pa55word")]
    [InlineData(" ", "pa55word")]
    public async Task A_wrong_password_unknown_email_or_blank_input_gets_no_token(string email, string password)
    {
        var (auth, _) = await StartWithCustomerAsync(("TORROZO_AUTH_JWT_SECRET", Secret));

        // All three inputs return null rather than throwing, so callers cannot tell an unknown
        // email from a wrong password.
        Assert.Null(await auth.LoginAsync(new LoginRequestDto { Username = email, Password = password }));
    }

    [Fact]
    public async Task Login_fails_fast_without_a_signing_secret_and_uses_the_configured_lifetime()
    {
        var (unsigned, _) = await StartWithCustomerAsync();
        // The secret is also accepted under the "torrozo:auth:jwtSecret" key, alongside an
        // explicit lifetime of 5 minutes.
        var (shortLived, _) = await StartWithCustomerAsync(("torrozo:auth:jwtSecret", Secret), ("torrozo:auth:accessTokenExpirationMinutes", "5"));
        var request = new LoginRequestDto { Username = "ann@shop.test", Password = "pa55word" };

        // A missing secret surfaces at login time as InvalidOperationException instead of issuing
        // an unsigned token.
        await Assert.ThrowsAsync<InvalidOperationException>(() => unsigned.LoginAsync(request));
        // The expiry is set during login to about now+5 minutes, and the bound is taken
        // afterwards, so it falls between 4 and 5 minutes from the check.
        Assert.InRange((await shortLived.LoginAsync(request))!.ExpiresAt, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
    }

    [Fact]
    public void A_stored_hash_of_another_shape_never_verifies()
    {
        var hasher = new PasswordHasher();

        Assert.False(hasher.VerifyPassword("pa55word", "no-delimiter"));
        Assert.False(hasher.VerifyPassword("pa55word", hasher.HashPassword("pa55word") + ":extra"));
        // Hashing the same password twice gives different strings, so each hash carries its own
        // salt.
        Assert.NotEqual(hasher.HashPassword("pa55word"), hasher.HashPassword("pa55word"));
    }
}
