/*
 * Pairs a validity flag with either the validated principal or an error code and message. When
 * built through the two factories the halves stay exclusive, so Principal is null whenever IsValid
 * is false.
 */
using System.Security.Claims;

namespace TorroZo.Services.Platform.Security;

/// <summary>
/// Outcome of a storefront/runtime token validation: either a validated principal or an
/// error code plus message.
/// </summary>
public sealed record StorefrontTokenValidationResult(
    bool IsValid,
    ClaimsPrincipal? Principal,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static StorefrontTokenValidationResult Success(ClaimsPrincipal principal) =>
        new(true, principal, null, null);

    public static StorefrontTokenValidationResult Failure(string code, string message) =>
        new(false, null, code, message);
}
