/*
 * Base class for adapters that push product data to external feed platforms. Its public
 * configuration, connection, authentication and taxonomy methods wrap abstract platform hooks with
 * logging, and most of them turn exceptions into result objects. Product, inventory, price and
 * rate-limit operations are left entirely abstract. All subclasses' calls share one injected
 * HttpClient, which ConfigureHttpClient resets from the passed config before talking to the
 * platform, so its base address, timeout and default headers follow the latest config given.
 * HandleApiCallAsync and LogApiCall are helpers for subclasses to wrap and trace their own
 * requests.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.ProductFeeds;
using System.Text.Json;
using System.Diagnostics;

namespace TorroZo.Services.Platform.ProductFeeds;

/// <summary>
/// Base class for product feed platform adapters
/// Provides common functionality and error handling for all platforms
/// </summary>
public abstract class BaseProductFeedAdapter : IProductFeedAdapter
{
    #region Abstract Properties
        
    public abstract ProductFeedType SupportedPlatform { get; }
    public abstract string AdapterName { get; }
    public abstract string ApiVersion { get; }
        
    #endregion
        
    #region Protected Fields
        
    protected readonly ILogger Logger;
    protected readonly HttpClient HttpClient;
    /// <summary>
    /// Camel-case, non-indented options; within this class they are used only by LogApiCall to
    /// serialize request payloads for trace logging.
    /// </summary>
    protected readonly JsonSerializerOptions JsonOptions;
        
    #endregion

    #region Constructor
        
    protected BaseProductFeedAdapter(ILogger logger, HttpClient httpClient)
    {
        Logger = logger;
        HttpClient = httpClient;
        JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }
        
    #endregion

    #region Configuration Methods
        
    /// <summary>
    /// Validate configuration and credentials
    /// </summary>
    public virtual async Task<ProductFeedValidationResult> ValidateConfigurationAsync(ProductFeedApiConfig apiConfig)
    {
        // Both flags start true and are recomputed after all checks. If an exception occurs first,
        // Success is set false in the catch but IsConfigurationComplete keeps its initial true.
        var result = new ProductFeedValidationResult
        {
            Success = true,
            IsConfigurationComplete = true
        };

        // A null apiConfig throws NullReferenceException inside this try, which the catch below
        // reports as VALIDATION_ERROR instead of letting it propagate.
        try
        {
            // Basic validation
            if (string.IsNullOrEmpty(apiConfig.BaseUrl))
            {
                // Each missing item is recorded twice: a message in ValidationErrors and a
                // field-to-description entry in MissingRequiredFields, so both flags computed
                // below go false.
                result.ValidationErrors.Add("Base URL is required");
                result.MissingRequiredFields["BaseUrl"] = "Platform API base URL";
            }
                
            if (apiConfig.AuthConfig == null)
            {
                result.ValidationErrors.Add("Authentication configuration is required");
                result.MissingRequiredFields["AuthConfig"] = "Authentication settings";
            }
                
            // Platform-specific validation
            await ValidatePlatformSpecificConfigurationAsync(apiConfig, result);
                
            // Platform hooks report problems by adding to the same two collections, so their
            // entries also drive these flags. For example, a hook that adds only to
            // ValidationErrors leaves IsConfigurationComplete true but Success false.
            result.Success = result.ValidationErrors.Count == 0;
            result.IsConfigurationComplete = result.MissingRequiredFields.Count == 0;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and converted into a failed result rather than rethrown, so
            // callers must check Success.
            Logger.LogError(ex, "Error validating configuration for {Platform}", SupportedPlatform);
            result.Success = false;
            result.ErrorMessage = "Configuration validation failed";
            result.ErrorCode = "VALIDATION_ERROR";
        }
            
        return result;
    }
        
    /// <summary>
    /// Test connection to platform API
    /// </summary>
    public virtual async Task<ProductFeedConnectionResult> TestConnectionAsync(ProductFeedApiConfig apiConfig)
    {
        var result = new ProductFeedConnectionResult();
        // Timing starts before ConfigureHttpClient, so both ResponseTime and ProcessingTime
        // include the client setup.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
        try
        {
            // Configure HTTP client
            ConfigureHttpClient(apiConfig);
                
            // Test connection with platform-specific implementation
            await TestPlatformConnectionAsync(apiConfig, result);
            
            // ResponseTime is set only when the hook returns normally; after an exception it keeps
            // its default. ProcessingTime is set in the finally block on every path.
            result.ResponseTime = stopwatch.Elapsed;
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException is caught ahead of the general handler, so network failures get
            // NETWORK_ERROR and keep the exception text, while other exceptions get a fixed
            // message.
            Logger.LogError(ex, "Network error testing connection to {Platform}", SupportedPlatform);
            result.Success = false;
            result.CanConnect = false;
            result.ErrorMessage = "Network error: " + ex.Message;
            result.ErrorCode = "NETWORK_ERROR";
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error testing connection to {Platform}", SupportedPlatform);
            result.Success = false;
            result.CanConnect = false;
            result.ErrorMessage = "Connection test failed";
            result.ErrorCode = "CONNECTION_ERROR";
        }
        finally
        {
            stopwatch.Stop();
            result.ProcessingTime = stopwatch.Elapsed;
        }
            
        return result;
    }

    /// <summary>
    /// Authenticate with platform API
    /// </summary>
    public virtual async Task<ProductFeedAuthResult> AuthenticateAsync(ProductFeedApiConfig apiConfig)
    {
        var result = new ProductFeedAuthResult();
            
        // A null AuthConfig makes IsTokenValid throw NullReferenceException, which the catch below
        // turns into an AUTH_ERROR result.
        try
        {
            // Check if token is still valid
            if (IsTokenValid(apiConfig.AuthConfig))
            {
                // The cached token and its expiry are echoed back without contacting the platform
                // or reconfiguring HttpClient.
                result.Success = true;
                result.IsAuthenticated = true;
                result.AccessToken = apiConfig.AuthConfig.AccessToken;
                result.TokenExpiresAt = apiConfig.AuthConfig.TokenExpiresAt;
                Logger.LogDebug("Using existing valid token for {Platform}", SupportedPlatform);
                return result;
            }
                
            // Configure HTTP client
            ConfigureHttpClient(apiConfig);
                
            // Perform platform-specific authentication
            await AuthenticateWithPlatformAsync(apiConfig, result);
        }
        catch (Exception ex)
        {
            // Failures never propagate from here; callers such as GetPlatformTaxonomyAsync inspect
            // Success.
            Logger.LogError(ex, "Authentication failed for {Platform}", SupportedPlatform);
            result.Success = false;
            result.IsAuthenticated = false;
            result.ErrorMessage = "Authentication failed";
            result.ErrorCode = "AUTH_ERROR";
        }
            
        return result;
    }

    /// <summary>
    /// Get platform taxonomy for category mapping
    /// </summary>
    public virtual async Task<ProductFeedPlatformTaxonomy> GetPlatformTaxonomyAsync(ProductFeedApiConfig apiConfig)
    {
        try
        {
            // Unlike the other public methods, this one throws. A failed authentication becomes an
            // InvalidOperationException carrying the error message, which the catch logs and
            // rethrows.
            var authResult = await AuthenticateAsync(apiConfig);
            if (!authResult.Success)
                throw new InvalidOperationException($"Authentication failed: {authResult.ErrorMessage}");

            // Configures the client again because the cached-token path in AuthenticateAsync
            // returns without calling ConfigureHttpClient.
            ConfigureHttpClient(apiConfig);
                
            return await GetPlatformSpecificTaxonomyAsync(apiConfig);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error retrieving taxonomy for {Platform}", SupportedPlatform);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    #endregion
        
    #region Abstract Methods (Platform-specific)
        
    /// <summary>
    /// Hooks receive the result object and fill it in; the base methods then set the timing fields
    /// and error codes around them.
    /// </summary>
    protected abstract Task ValidatePlatformSpecificConfigurationAsync(ProductFeedApiConfig apiConfig, ProductFeedValidationResult result);
    protected abstract Task TestPlatformConnectionAsync(ProductFeedApiConfig apiConfig, ProductFeedConnectionResult result);
    protected abstract Task AuthenticateWithPlatformAsync(ProductFeedApiConfig apiConfig, ProductFeedAuthResult result);
    protected abstract Task<ProductFeedPlatformTaxonomy> GetPlatformSpecificTaxonomyAsync(ProductFeedApiConfig apiConfig);

    // Abstract product methods
    public abstract Task<ProductFeedPublishResult> PublishProductAsync(ProductFeedApiConfig apiConfig, ProductFeedProductData product, ProductFeedCategoryMap? categoryMapping = null);
    public abstract Task<ProductFeedPublishResult> UpdateProductAsync(ProductFeedApiConfig apiConfig, ProductFeedProductData product, string platformProductId, ProductFeedCategoryMap? categoryMapping = null);
    public abstract Task<ProductFeedOperationResult> RemoveProductAsync(ProductFeedApiConfig apiConfig, string platformProductId);
    public abstract Task<ProductFeedBatchResult> PublishProductsBatchAsync(ProductFeedApiConfig apiConfig, IEnumerable<ProductFeedProductData> products, Dictionary<string, ProductFeedCategoryMap>? categoryMappings = null);
    public abstract Task<ProductFeedProductStatusResult> GetProductStatusAsync(ProductFeedApiConfig apiConfig, string platformProductId);
    public abstract Task<ProductFeedProductMetrics> GetProductMetricsAsync(ProductFeedApiConfig apiConfig, string platformProductId, DateTime dateFrom, DateTime dateTo);
    public abstract Task<ProductFeedOperationResult> UpdateInventoryAsync(ProductFeedApiConfig apiConfig, ProductFeedInventoryUpdate inventoryUpdate);
    public abstract Task<ProductFeedOperationResult> UpdatePriceAsync(ProductFeedApiConfig apiConfig, ProductFeedPriceUpdate priceUpdate);
    public abstract Task<ProductFeedOperationResult> UpdateInventoryAsync(ProductFeedApiConfig apiConfig, IEnumerable<ProductFeedInventoryUpdate> inventoryUpdates);
    public abstract Task<ProductFeedOperationResult> UpdatePricesAsync(ProductFeedApiConfig apiConfig, IEnumerable<ProductFeedPriceUpdate> priceUpdates);
    public abstract Task<ProductFeedRateLimitInfo> GetRateLimitInfoAsync(ProductFeedApiConfig apiConfig);
        
    #endregion

    #region Protected Helper Methods
        
    /// <summary>
    /// Mutates the shared HttpClient in place. HttpClient rejects changes to BaseAddress or Timeout
    /// once it has sent a request, so those two are assigned only when they differ, which lets
    /// repeated calls with an unchanged config succeed. All default headers are then cleared and
    /// rebuilt, so headers from an earlier config never carry over. A null or relative BaseUrl
    /// makes the Uri constructor throw.
    /// </summary>
    protected virtual void ConfigureHttpClient(ProductFeedApiConfig apiConfig)
    {
        var baseAddress = new Uri(apiConfig.BaseUrl);
        if (HttpClient.BaseAddress != baseAddress)
            HttpClient.BaseAddress = baseAddress;
        // A TimeoutSeconds of zero or less gives a TimeSpan that the Timeout setter rejects with
        // ArgumentOutOfRangeException.
        var timeout = TimeSpan.FromSeconds(apiConfig.TimeoutSeconds);
        if (HttpClient.Timeout != timeout)
            HttpClient.Timeout = timeout;
            
        // Clear existing headers
        HttpClient.DefaultRequestHeaders.Clear();
            
        // Add default headers
        HttpClient.DefaultRequestHeaders.Add("User-Agent", apiConfig.UserAgent);
            
        // Add custom headers
        foreach (var header in apiConfig.CustomHeaders)
        {
            HttpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
        }
    }
        
    /// <summary>
    /// A token is valid when it is non-empty and either has no expiry or expires more than five
    /// minutes after DateTime.UtcNow. For example, an expiry of 10:04 checked at 10:00 fails the
    /// buffer and forces re-authentication.
    /// </summary>
    protected virtual bool IsTokenValid(ProductFeedAuthConfig authConfig)
    {
        if (string.IsNullOrEmpty(authConfig.AccessToken))
            return false;
                
        if (authConfig.TokenExpiresAt.HasValue)
            return authConfig.TokenExpiresAt.Value > DateTime.UtcNow.AddMinutes(5); // 5 minute buffer
                
        return true; // Assume valid if no expiry date
    }
        
    /// <summary>
    /// Exceptions are classified by searching the message text for status codes. A message
    /// containing 429 becomes InvalidOperationException, and one containing 401 or 403 becomes
    /// UnauthorizedAccessException, each wrapping the original. Anything else is logged at error
    /// level and rethrown unchanged. Filters are tried in order, so a message containing both 429
    /// and 401 is treated as a rate limit.
    /// </summary>
    protected virtual async Task<T> HandleApiCallAsync<T>(Func<Task<T>> apiCall, string operationName)
    {
        try
        {
            Logger.LogDebug("Starting {Operation} for {Platform}", operationName, SupportedPlatform);
            var result = await apiCall();
            Logger.LogDebug("Completed {Operation} for {Platform}", operationName, SupportedPlatform);
            return result;
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("429"))
        {
            Logger.LogWarning("Rate limit hit for {Platform} during {Operation}", SupportedPlatform, operationName);
            throw new InvalidOperationException("Rate limit exceeded", ex);
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("401") || ex.Message.Contains("403"))
        {
            Logger.LogWarning("Authentication failed for {Platform} during {Operation}", SupportedPlatform, operationName);
            throw new UnauthorizedAccessException("Authentication failed", ex);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during {Operation} for {Platform}", operationName, SupportedPlatform);
            throw;
        }
    }
        
    /// <summary>
    /// The payload is serialized only when one is given. Because Serialize runs as an argument
    /// before LogTrace is called, it runs even when trace logging is disabled.
    /// </summary>
    protected virtual void LogApiCall(string method, string endpoint, object? requestData = null)
    {
        Logger.LogDebug("API Call: {Method} {Endpoint} for {Platform}", method, endpoint, SupportedPlatform);
        if (requestData != null)
        {
            Logger.LogTrace("Request Data: {Data}", JsonSerializer.Serialize(requestData, JsonOptions));
        }
    }
        
    #endregion
}
