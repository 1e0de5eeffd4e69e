/*
 * Gates ASP.NET Core requests on an API key check before the rest of the pipeline runs.
 * InvokeAsync lets requests whose path starts with a fixed prefix through unchecked, and sends
 * every other request to ApiKeyValidationService. A failed check gets a JSON error response with a
 * status code chosen from the error type, and the pipeline stops there. A passed check stores the
 * resolved AppClient in HttpContext.Items["AppClient"] for later components, then calls the next
 * delegate. ApiKeyValidationResult carries the outcome through its factory methods, and
 * OriginValidationResult is a smaller valid-or-reason pair.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Security;

public class ApiKeyMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ApiKeyValidationService _apiKeyValidationService;
    private readonly ILogger<ApiKeyMiddleware> _logger;

    public ApiKeyMiddleware(RequestDelegate next, ApiKeyValidationService apiKeyValidationService, ILogger<ApiKeyMiddleware> logger)
    {
        _next = next;
        _apiKeyValidationService = apiKeyValidationService;
        _logger = logger;
    }

    /// <summary>
    /// Returning without awaiting _next short-circuits the pipeline, so no downstream middleware or
    /// endpoint runs for a rejected request.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        // Skip certain endpoints (health checks, swagger, etc.)
        if (ShouldSkipValidation(context))
        {
            await _next(context);
            return;
        }

        var validationResult = await _apiKeyValidationService.ValidateApiKeyAsync(context);
        
        if (!validationResult.IsValid)
        {
            await HandleInvalidApiKey(context, validationResult);
            return;
        }

        // A valid result with a null AppClient still continues, but without the Items entry, so
        // code reading Items["AppClient"] must handle its absence.
        if (validationResult.AppClient != null)
        {
            context.Items["AppClient"] = validationResult.AppClient;
        }

        // Continue with the request
        await _next(context);
    }

    private static bool ShouldSkipValidation(HttpContext context)
    {
        // Lowercasing makes the prefix match case-insensitive. A null path stays null, so the
        // comparison below yields false and validation is not skipped.
        var path = context.Request.Path.Value?.ToLowerInvariant();
        
        var skipPaths = new[]
        {
            "/health",
            "/swagger",
            "/api-docs",
            "/.well-known"
        };

        // This is a plain prefix test with no segment boundary: "/Health/ready" becomes
        // "/health/ready" and is skipped, and so is "/healthcheck".
        return skipPaths.Any(skipPath => path?.StartsWith(skipPath) == true);
    }

    private async Task HandleInvalidApiKey(HttpContext context, ApiKeyValidationResult validationResult)
    {
        // Status and content type are set before WriteAsync, because response headers are sent
        // with the first body write.
        context.Response.StatusCode = GetStatusCodeForError(validationResult.ErrorType);
        context.Response.ContentType = "application/json";

        // With a MissingApiKey result this serializes as
        // {"error":"api_key_validation_failed","message":"API key is required but not
        // provided","statusCode":401,"timestamp":...}.
        var errorResponse = new
        {
            error = "api_key_validation_failed",
            message = validationResult.ErrorMessage,
            statusCode = context.Response.StatusCode,
            timestamp = DateTime.UtcNow
        };

        var jsonResponse = System.Text.Json.JsonSerializer.Serialize(errorResponse, new System.Text.Json.JsonSerializerOptions 
        { 
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase 
        });

        _logger.LogWarning("API key validation failed: {ErrorType} - {ErrorMessage}", 
            validationResult.ErrorType, validationResult.ErrorMessage);

        await context.Response.WriteAsync(jsonResponse);
    }

    private static int GetStatusCodeForError(ApiKeyValidationErrorType errorType)
    {
        // A missing or unrecognized key gives 401, and a recognized client that is inactive or
        // from a rejected origin gives 403. ValidationError gives 500, and any other enum value
        // falls back to 401.
        return errorType switch
        {
            ApiKeyValidationErrorType.MissingApiKey => StatusCodes.Status401Unauthorized,
            ApiKeyValidationErrorType.InvalidApiKey => StatusCodes.Status401Unauthorized,
            ApiKeyValidationErrorType.InactiveClient => StatusCodes.Status403Forbidden,
            ApiKeyValidationErrorType.InvalidOrigin => StatusCodes.Status403Forbidden,
            ApiKeyValidationErrorType.ValidationError => StatusCodes.Status500InternalServerError,
            _ => StatusCodes.Status401Unauthorized
        };
    }
}

/// <summary>
/// Success leaves ErrorType at the enum default and ErrorMessage null, so callers should check
/// IsValid before reading either.
/// </summary>
public class ApiKeyValidationResult
{
    public bool IsValid { get; set; }
    public string ErrorMessage { get; set; }
    public ApiKeyValidationErrorType ErrorType { get; set; }
    public TorroZo.Common.Platform.Security.AppClient AppClient { get; set; }

    public static ApiKeyValidationResult Success(TorroZo.Common.Platform.Security.AppClient appClient)
    {
        return new ApiKeyValidationResult
        {
            IsValid = true,
            AppClient = appClient
        };
    }

    public static ApiKeyValidationResult MissingApiKey()
    {
        return new ApiKeyValidationResult
        {
            IsValid = false,
            ErrorType = ApiKeyValidationErrorType.MissingApiKey,
            ErrorMessage = "API key is required but not provided"
        };
    }

    public static ApiKeyValidationResult InvalidApiKey()
    {
        return new ApiKeyValidationResult
        {
            IsValid = false,
            ErrorType = ApiKeyValidationErrorType.InvalidApiKey,
            ErrorMessage = "Invalid or unrecognized API key"
        };
    }

    public static ApiKeyValidationResult InactiveClient()
    {
        return new ApiKeyValidationResult
        {
            IsValid = false,
            ErrorType = ApiKeyValidationErrorType.InactiveClient,
            ErrorMessage = "App client is inactive"
        };
    }

    /// <summary>
    /// The reason is embedded in the message, so InvalidOrigin("x") yields "Origin validation
    /// failed: x". That text reaches both the log and the client's JSON body.
    /// </summary>
    public static ApiKeyValidationResult InvalidOrigin(string reason)
    {
        return new ApiKeyValidationResult
        {
            IsValid = false,
            ErrorType = ApiKeyValidationErrorType.InvalidOrigin,
            ErrorMessage = $"Origin validation failed: {reason}"
        };
    }

    /// <summary>
    /// The message is passed through verbatim and returned to the client with a 500 status.
    /// </summary>
    public static ApiKeyValidationResult ValidationError(string message)
    {
        return new ApiKeyValidationResult
        {
            IsValid = false,
            ErrorType = ApiKeyValidationErrorType.ValidationError,
            ErrorMessage = message
        };
    }
}

/// <summary>
/// Valid() leaves Reason null, so only Invalid(reason) carries text.
/// </summary>
internal class OriginValidationResult
{
    public bool IsValid { get; set; }
    public string Reason { get; set; }

    public static OriginValidationResult Valid() => new() { IsValid = true };
    public static OriginValidationResult Invalid(string reason) => new() { IsValid = false, Reason = reason };
}
