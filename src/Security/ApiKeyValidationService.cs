using Microsoft.AspNetCore.Http;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Security;

/// <summary>
/// Checks the API key a request carries in the X-API-Key header against the stored app clients, and the
/// request's Origin header against the client's allowed origins.
/// </summary>
public class ApiKeyValidationService : ISingletonService
{
    public const string HeaderName = "X-API-Key";

    private readonly PlatformDb _platformDb;

    public ApiKeyValidationService(PlatformDb platformDb)
    {
        _platformDb = platformDb;
    }

    public async Task<ApiKeyValidationResult> ValidateApiKeyAsync(HttpContext context)
    {
        var apiKey = context.Request.Headers[HeaderName].ToString();
        if (string.IsNullOrWhiteSpace(apiKey))
            return ApiKeyValidationResult.MissingApiKey();

        try
        {
            var client = await _platformDb.GetQuery<AppClient>().Where(c => c.ApiKey == apiKey).FetchAsync();
            if (client is null)
                return ApiKeyValidationResult.InvalidApiKey();
            if (!client.IsActive)
                return ApiKeyValidationResult.InactiveClient();

            var origin = ValidateOrigin(client, context.Request.Headers.Origin.ToString());
            return origin.IsValid ? ApiKeyValidationResult.Success(client) : ApiKeyValidationResult.InvalidOrigin(origin.Reason);
        }
        catch (Exception ex)
        {
            return ApiKeyValidationResult.ValidationError($"API key validation failed: {ex.Message}");
        }
    }

    /// <summary>A request with no Origin header, or a client with no allowed origins, passes.</summary>
    private static OriginValidationResult ValidateOrigin(AppClient client, string origin)
    {
        if (string.IsNullOrEmpty(origin) || client.AllowedOrigins.Count == 0)
            return OriginValidationResult.Valid();
        return client.AllowedOrigins.Any(o => string.Equals(o.TrimEnd('/'), origin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            ? OriginValidationResult.Valid()
            : OriginValidationResult.Invalid($"origin '{origin}' is not allowed for this client");
    }
}

/// <summary>Why an API key was refused; the middleware maps each to a status code.</summary>
public enum ApiKeyValidationErrorType
{
    None,
    MissingApiKey,
    InvalidApiKey,
    InactiveClient,
    InvalidOrigin,
    ValidationError
}
