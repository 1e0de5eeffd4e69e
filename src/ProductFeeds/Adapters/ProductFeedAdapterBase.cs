/*
 * Platform adapters derive from this abstract base and implement publishing, updates, removal,
 * taxonomy and bulk operations, while the base supplies shared connection testing, product
 * validation and HTTP/JSON helpers. TestConnectionAsync first runs ValidateApiConfig, which checks
 * the base URL and every credential the adapter lists in GetCredentialRequirements, and calls the
 * adapter's TestPlatformConnectionAsync only when that check passes. ValidateProductDataAsync
 * combines common checks with the ValidatePlatformSpecificDataAsync and GetValidationWarningsAsync
 * hooks, which return empty lists unless overridden. Subclasses use SendHttpRequestAsync and
 * DeserializeResponseAsync for their API calls.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds.Adapters;

/// <summary>
/// Base implementation for product feed platform adapters
/// Provides common functionality and HTTP handling
/// </summary>
public abstract class ProductFeedAdapterBase : IProductFeedAdapter
{
    /// <summary>
    /// Set once by the constructor and shared with subclasses; the base writes to it from
    /// TestConnectionAsync and DeserializeResponseAsync.
    /// </summary>
    protected readonly ILogger Logger;
    
    protected ProductFeedAdapterBase(ILogger logger)
    {
        Logger = logger;
    }
    
    public abstract ProductFeedType SupportedPlatform { get; }
    public abstract string AdapterName { get; }
    
    // Abstract methods that each adapter must implement
    public abstract Task<ProductFeedPublishResult> PublishProductAsync(
        ProductFeedApiConfig apiConfig, 
        ProductFeedProductData productData, 
        ProductFeedCategoryMap categoryMapping = null);
    
    public abstract Task<ProductFeedOperationResult> UpdateProductAsync(
        ProductFeedApiConfig apiConfig, 
        ProductFeedProductData productData, 
        string externalProductId);
    
    public abstract Task<ProductFeedOperationResult> RemoveProductAsync(
        ProductFeedApiConfig apiConfig, 
        string externalProductId);
    
    public abstract Task<ProductFeedOperationResult> UpdateInventoryAsync(
        ProductFeedApiConfig apiConfig, 
        ProductFeedInventoryUpdate inventoryUpdate);
    
    public abstract Task<ProductFeedOperationResult> UpdatePriceAsync(
        ProductFeedApiConfig apiConfig, 
        ProductFeedPriceUpdate priceUpdate);
    
    public abstract Task<ProductFeedSyncStatus> GetProductStatusAsync(
        ProductFeedApiConfig apiConfig, 
        string externalProductId);
    
    public abstract Task<ProductFeedPlatformTaxonomy> GetPlatformTaxonomyAsync(
        ProductFeedApiConfig apiConfig, 
        string locale = null);
    
    public abstract Task<ProductFeedConfigurationRequirements> GetConfigurationRequirementsAsync();
    
    public abstract Task<ProductFeedBulkOperationResult> ExecuteBulkOperationAsync(
        ProductFeedApiConfig apiConfig, 
        ProductFeedBulkOperation operation);
    
    public abstract ProductFeedFeatures GetPlatformFeatures();
    
    public abstract ProductFeedCredentialRequirements GetCredentialRequirements();
    
    /// <summary>
    /// Platform-specific implementation of connection testing
    /// </summary>
    protected abstract Task<ProductFeedTestResult> TestPlatformConnectionAsync(ProductFeedApiConfig apiConfig);
    
    /// <summary>
    /// Test connection to the platform API (final implementation)
    /// </summary>
    public virtual async Task<ProductFeedTestResult> TestConnectionAsync(ProductFeedApiConfig apiConfig)
    {
        // The try also wraps ValidateApiConfig, so an exception there (for example a null
        // apiConfig or AuthConfig being dereferenced) becomes a CONNECTION_ERROR result instead of
        // propagating to the caller.
        try
        {
            Logger.LogDebug("Testing connection for {AdapterName}", AdapterName);
            
            // First validate the configuration
            var configValidation = ValidateApiConfig(apiConfig);
            if (!configValidation.Success)
            {
                // All errors are joined into one message, e.g. two failures give "Invalid API
                // configuration: API base URL is required, Required credential '...' is missing or
                // empty".
                return new ProductFeedTestResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid API configuration: {string.Join(", ", configValidation.ValidationErrors)}",
                    ErrorCode = "INVALID_CONFIG"
                };
            }
            
            // Call the platform-specific implementation
            return await TestPlatformConnectionAsync(apiConfig);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error testing connection for {AdapterName}", AdapterName);
            // Because the platform call is awaited inside the try, its exceptions also land here,
            // and their message is passed back as ErrorMessage.
            return new ProductFeedTestResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                ErrorCode = "CONNECTION_ERROR"
            };
        }
    }
    
    /// <summary>
    /// Validate product data before publishing
    /// </summary>
    public virtual async Task<ProductFeedValidationResult> ValidateProductDataAsync(
        ProductFeedApiConfig apiConfig, 
        ProductFeedProductData productData)
    {
        // This method has no try, so exceptions from the hooks or from null members of productData
        // reach the caller.
        var errors = new List<string>();
        
        // Common validation
        if (string.IsNullOrWhiteSpace(productData.Name))
            errors.Add("Product name is required");
        
        if (string.IsNullOrWhiteSpace(productData.Sku))
            errors.Add("Product SKU is required");
        
        // Zero and negative prices are both rejected.
        if (productData.Price <= 0)
            errors.Add("Product price must be greater than zero");
        
        // ImageUrls must not be null, since Any throws on a null sequence; an empty list only adds
        // an error.
        if (!productData.ImageUrls.Any())
            errors.Add("At least one product image is required");
        
        // Platform-specific validation
        var platformErrors = await ValidatePlatformSpecificDataAsync(apiConfig, productData);
        // Platform errors are appended after the common ones and are not deduplicated.
        errors.AddRange(platformErrors);
        
        // Success depends only on errors; the warnings set afterwards never change it.
        var result = new ProductFeedValidationResult
        {
            Success = !errors.Any(),
            ValidationErrors = errors
        };
        
        // Add validation warnings
        result.Warnings = await GetValidationWarningsAsync(apiConfig, productData);
        
        return result;
    }
    
    /// <summary>
    /// Get default supported regions (can be overridden by adapters)
    /// </summary>
    public virtual List<string> GetSupportedRegions()
    {
        // Each call builds a new list, so a caller may modify the result without affecting other
        // callers.
        return new List<string> { "US", "CA", "GB", "AU", "DE", "FR", "IT", "ES" };
    }
    
    /// <summary>
    /// Get default supported currencies (can be overridden by adapters)
    /// </summary>
    public virtual List<string> GetSupportedCurrencies()
    {
        // As with regions, every call returns a fresh list.
        return new List<string> { "USD", "CAD", "GBP", "AUD", "EUR" };
    }
    
    /// <summary>
    /// Validate API configuration
    /// </summary>
    protected virtual ProductFeedValidationResult ValidateApiConfig(ProductFeedApiConfig apiConfig)
    {
        var errors = new List<string>();
        
        if (string.IsNullOrWhiteSpace(apiConfig.BaseUrl))
            errors.Add("API base URL is required");
        
        var credentialRequirements = GetCredentialRequirements();
        // Each required field is looked up by name in AdditionalCredentials; with three required
        // fields and one absent, exactly one error is added.
        foreach (var requiredField in credentialRequirements.RequiredFields)
        {
            // The short-circuit keeps the indexer from being reached for an absent key, and a
            // missing key or a blank value yield the same message.
            if (!apiConfig.AuthConfig.AdditionalCredentials.ContainsKey(requiredField) ||
                string.IsNullOrWhiteSpace(apiConfig.AuthConfig.AdditionalCredentials[requiredField]))
            {
                errors.Add($"Required credential '{requiredField}' is missing or empty");
            }
        }
        
        return new ProductFeedValidationResult
        {
            Success = !errors.Any(),
            ValidationErrors = errors
        };
    }
    
    /// <summary>
    /// Platform-specific product validation (override in adapters)
    /// </summary>
    protected virtual Task<List<string>> ValidatePlatformSpecificDataAsync(
        ProductFeedApiConfig apiConfig, 
        ProductFeedProductData productData)
    {
        // Base implementation - no additional validation
        return Task.FromResult(new List<string>());
    }
    
    /// <summary>
    /// Get validation warnings (override in adapters if needed)
    /// </summary>
    protected virtual Task<List<string>> GetValidationWarningsAsync(
        ProductFeedApiConfig apiConfig, 
        ProductFeedProductData productData)
    {
        // Base implementation - no warnings
        return Task.FromResult(new List<string>());
    }
    
    /// <summary>
    /// Send HTTP request with common error handling
    /// </summary>
    protected async Task<HttpResponseMessage> SendHttpRequestAsync(
        HttpMethod method, 
        string url, 
        object? content = null,
        Dictionary<string, string>? headers = null)
    {
        // A new client is created per request and disposed when the method returns; with
        // SendAsync's default completion option the body is already buffered, so the returned
        // response stays readable.
        using var httpClient = new HttpClient();
        
        var request = new HttpRequestMessage(method, url);
        
        // Add headers
        if (headers != null)
        {
            foreach (var header in headers)
            {
                // Headers.Add validates names, so content headers such as Content-Type cannot be
                // passed here and throw; the JSON content type is set on the content below
                // instead.
                request.Headers.Add(header.Key, header.Value);
            }
        }
        
        // Add content
        if (content != null)
        {
            // Serialized with default JsonSerializer options, so property names are written as
            // declared in the object's type.
            var jsonContent = JsonSerializer.Serialize(content);
            request.Content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");
        }
        
        // Non-success status codes do not throw here; callers must inspect the response status
        // themselves.
        return await httpClient.SendAsync(request);
    }
    
    /// <summary>
    /// Deserialize HTTP response content
    /// </summary>
    protected async Task<T?> DeserializeResponseAsync<T>(HttpResponseMessage response) where T : class
    {
        // The body is read whatever the status code, so an error payload may be parsed into T or
        // fail and yield null.
        var content = await response.Content.ReadAsStringAsync();
        
        // An empty or whitespace body gives null rather than a parse exception.
        if (string.IsNullOrWhiteSpace(content))
            return null;
        
        try
        {
            // Default options match property names case-sensitively; a body of the JSON literal
            // null also returns null.
            return JsonSerializer.Deserialize<T>(content);
        }
        catch (Exception ex)
        {
            // The raw body is logged in full before null is returned, so callers cannot tell a
            // parse failure from an empty response.
            Logger.LogError(ex, "Error deserializing response: {Content}", content);
            return null;
        }
    }
}
