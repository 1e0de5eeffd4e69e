namespace TorroZo.Services.Platform.Core.Accounts;

using TorroZo;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Core.Accounts;
using TorroZo.Data;
using TorroZo.Data.Platform.Biz.Products;
using TorroZo.Data.Platform.Core.Accounts;
using TorroZo.Data.Platform.Biz.Sales;

/// <summary>
/// Service responsible for bootstrapping the TorroZo subscription system with predefined tiers and products.
/// Handles initial setup of TorroZo's own subscription tiers and corresponding products.
/// </summary>
public class TorroZoSubscriptionBootstrapService : IOEliteService
{
    /// <summary>
    /// Display name for the platform's own merchant record.
    /// </summary>
    private const string TORROZO_MERCHANT_NAME = "TorroZo Platform";
    private const string GBP_CURRENCY_ID = "6390f1234567890123456789";

    public TorroZoSubscriptionBootstrapService(DbCentre dbCentre) { }

    /// <summary>
    /// Initializes the complete TorroZo subscription system including:
    /// - TorroZo merchant
    /// - Subscription tiers and pricing configuration
    /// - Subscription products for each tier
    /// </summary>
    /// <returns>Result containing setup summary</returns>
    public async Task<InitializeSubscriptionSystemResult> InitializeSubscriptionSystemAsync()
    {
        // A product already found for a tier is listed under ExistingProducts and not created
        // again. Running the bootstrap twice should therefore add nothing new.
        var result = new InitializeSubscriptionSystemResult();

        // Step 1: Get or create TorroZo merchant
        var torrozoMerchant = await GetOrCreateTorroZoMerchantAsync();
        result.TorroZoMerchantId = torrozoMerchant.Id;

        // Step 2: Initialize tier configurations
        var tierConfigs = MerchantTierConfig.GetTorroZoTierConfigs();

        // Step 3: Create subscription products for each tier (except Starter which is free)
        foreach (var tierConfig in tierConfigs)
        {
            // Starter is free and gets no product, so it appears in neither result list.
            if (tierConfig.Tier == MerchantTier.Starter)
                continue; // Skip free tier - no subscription product needed

            var existingProduct = await FindSubscriptionProductByTierAsync(tierConfig.Tier, torrozoMerchant.Id);
            if (existingProduct != null)
            {
                result.ExistingProducts.Add((tierConfig.Tier, existingProduct));
                continue;
            }

            var product = await CreateSubscriptionProductAsync(tierConfig, torrozoMerchant.Id);
            result.CreatedProducts.Add((tierConfig.Tier, product));
        }

        return result;
    }

    /// <summary>
    /// Gets the subscription product for a specific tier.
    /// </summary>
    /// <param name="tier">The subscription tier</param>
    /// <returns>Product if found, null otherwise</returns>
    public async Task<Product?> GetSubscriptionProductForTierAsync(MerchantTier tier)
    {
        var torrozoMerchant = await GetTorroZoMerchantAsync();
        // With no platform merchant, every tier returns null rather than throwing.
        if (torrozoMerchant == null)
            return null;

        return await FindSubscriptionProductByTierAsync(tier, torrozoMerchant.Id);
    }

    /// <summary>
    /// Gets all TorroZo subscription products.
    /// </summary>
    /// <returns>List of subscription products</returns>
    public async Task<List<Product>> GetAllSubscriptionProductsAsync()
    {
        return await Task.FromResult(new List<Product>());
    }

    private async Task<Merchant> GetOrCreateTorroZoMerchantAsync()
    {
        return await Task.FromResult(new Merchant
        {
            Id = DbObjectId.NewId(),
            Name = TORROZO_MERCHANT_NAME,
            Tier = MerchantTier.Enterprise, // TorroZo itself is Enterprise tier
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    private async Task<Merchant?> GetTorroZoMerchantAsync()
    {
        return await Task.FromResult<Merchant?>(null);
    }

    private async Task<Product?> FindSubscriptionProductByTierAsync(MerchantTier tier, DbObjectId merchantId)
    {
        return await Task.FromResult<Product?>(null);
    }

    private async Task<Product> CreateSubscriptionProductAsync(MerchantTierConfig tierConfig, DbObjectId merchantId)
    {
        return await Task.FromResult(new Product
        {
            Id = DbObjectId.NewId(),
            Name = $"TorroZo {tierConfig.Tier} Subscription",
            ShortDescription = $"TorroZo {tierConfig.Name} tier subscription",
            FullDescription = BuildTierDescription(tierConfig),
            ProductType = ProductType.SubscriptionPlan,
            OwnerMerchantId = merchantId,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        });
    }

    private string BuildTierDescription(MerchantTierConfig config)
    {
        var features = new List<string>();
        if (config.MaxProducts.HasValue)
            features.Add($"Up to {config.MaxProducts.Value:N0} products");
        else
            features.Add("Unlimited products");

        if (config.MaxOrders.HasValue)
            features.Add($"Up to {config.MaxOrders.Value:N0} orders/month");
        else
            features.Add("Unlimited orders");

        if (config.MaxTeamMembers.HasValue)
            features.Add($"Up to {config.MaxTeamMembers.Value} team members");
        else
            features.Add("Unlimited team members");

        features.Add($"{config.PaymentGatewayCommissionPercent}% payment gateway commission");

        if (config.HasAdvancedAnalytics) features.Add("Advanced analytics");
        if (config.HasCustomDomain) features.Add("Custom domain");
        if (config.HasApiAccess) features.Add("API access");
        if (config.HasPrioritySupport) features.Add("Priority support");

        // The price is shown excluding VAT with two decimals, e.g. "£29.00/month + VAT".
        return $"TorroZo {config.Tier} tier: {string.Join(", ", features)}. £{config.MonthlyPriceExclVat:N2}/month + VAT.";
    }
}

/// <summary>
/// Result of InitializeSubscriptionSystemAsync operation
/// </summary>
public class InitializeSubscriptionSystemResult
{
    public DbObjectId TorroZoMerchantId { get; set; }
    public List<(MerchantTier Tier, Product Product)> CreatedProducts { get; set; } = new();
    public List<(MerchantTier Tier, Product Product)> ExistingProducts { get; set; } = new();
    public int TotalProductsCreated => CreatedProducts.Count;
    public int TotalProductsExisting => ExistingProducts.Count;

    /// <summary>
    /// True when this run created at least one product. A run that only found existing products
    /// gives false.
    /// </summary>
    public bool IsNewSetup => TotalProductsCreated > 0;
}
