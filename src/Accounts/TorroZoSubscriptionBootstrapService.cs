using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Biz.Products;

namespace TorroZo.Services.Platform.Accounts;

/// <summary>
/// Bootstapping service to initialize TorroZo internal merchant and subscription products
/// Called once during system initialization to create:
/// 1. TorroZo internal merchant account
/// 2. Subscription products for each tier (BASIC, PROFESSIONAL, ENTERPRISE)
/// </summary>
public class TorroZoSubscriptionBootstrapService(TorroZo.Data.Platform.PlatformDb db, MerchantRepository merchantRepository,
	ProductRepository productRepository) : IOEliteService
{
	private const string TORROZO_MERCHANT_NAME = "TorroZo Platform";
	private const string GBP_CURRENCY_ID = "6390f1234567890123456789"; // £ currency ID

	/// <summary>
	/// Create TorroZo internal merchant account (if not exists)
	/// Create subscription products for all paid tiers
	/// </summary>
	public async Task<InitializeSubscriptionSystemResult> InitializeSubscriptionSystemAsync()
	{
		// Collects each paid tier as either created or already present, so a repeat run reports no
		// new setup instead of failing.
		var result = new InitializeSubscriptionSystemResult();

		// Step 1: Ensure TorroZo merchant exists
		var torrozoMerchant = await GetOrCreateTorroZoMerchantAsync();
		result.TorroZoMerchantId = torrozoMerchant.Id;

		// Step 2: Create subscription products for each tier
		var tierConfigs = MerchantTierConfig.GetTorroZoTierConfigs();

		foreach (var tierConfig in tierConfigs)
		{
			// FREE gets no product, so it appears in neither list of the result.
			if (tierConfig.Tier == MerchantTier.FREE)
				// Skip FREE tier - no product needed
				continue;

			var existingProduct = await FindSubscriptionProductByTierAsync(
				tierConfig.Tier,
				torrozoMerchant.Id);

			// An existing product for the tier is reused rather than duplicated, which keeps
			// repeated initialization from adding a second product per tier.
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
	/// Get subscription product for merchant tier
	/// </summary>
	public async Task<Product?> GetSubscriptionProductForTierAsync(MerchantTier tier)
	{
		var torrozoMerchant = await GetTorroZoMerchantAsync();
		if (torrozoMerchant == null)
			return null;

		return await FindSubscriptionProductByTierAsync(tier, torrozoMerchant.Id);
	}

	/// <summary>
	/// Get all subscription products for TorroZo
	/// </summary>
	public async Task<List<Product>> GetAllSubscriptionProductsAsync()
	{
		// Returns an empty list on every call whatever products exist.
		return await Task.FromResult(new List<Product>());
	}

	// ====== Private Helper Methods ======

	private async Task<Merchant> GetOrCreateTorroZoMerchantAsync()
	{
		// The stored platform merchant is reused, so each run of the initializer gets the same id.
		var merchant = await GetTorroZoMerchantAsync() ?? new Merchant
		{
			Id = DbObjectId.NewId(),
			Name = TORROZO_MERCHANT_NAME,
			Tier = MerchantTier.ENTERPRISE,
			CreatedOnUtc = DateTime.UtcNow
		};
		await merchantRepository.SaveAsync(merchant);
		return merchant;
	}

	private async Task<Merchant?> GetTorroZoMerchantAsync()
	{
		return await db.Merchants.Where(m => m.Name == TORROZO_MERCHANT_NAME).FetchAsync();
	}

	private async Task<Product?> FindSubscriptionProductByTierAsync(
		MerchantTier tier,
		DbObjectId merchantId)
	{
		var name = $"TorroZo {tier} Subscription";
		return (await productRepository.GetProductsAsync(new ProductQuery { OwnerMerchantId = merchantId, NameKeywords = name }))
			.FirstOrDefault(p => p.Name == name && p.ProductType == ProductType.SUBSCRIPTION);
	}

	private async Task<Product> CreateSubscriptionProductAsync(
		MerchantTierConfig tierConfig,
		DbObjectId merchantId)
	{
		var product = new Product
		{
			Id = DbObjectId.NewId(),
			Name = $"TorroZo {tierConfig.Tier} Subscription",
			ShortDescription = $"TorroZo {tierConfig.Name} tier subscription",
			FullDescription = BuildTierDescription(tierConfig),
			ProductType = ProductType.SUBSCRIPTION,
			OwnerMerchantId = merchantId,
			CreatedOnUtc = DateTime.UtcNow,
			UpdatedOnUtc = DateTime.UtcNow
		};

		return await productRepository.CreateAsync(product);
	}

	/// <summary>
	/// Builds one description line per tier. A null limit reads as unlimited. Example: MaxProducts
	/// 5000, MaxOrders null and 2.5 commission give "Up to 5,000 products, Unlimited orders, ...,
	/// 2.5% payment gateway commission". N0 and N2 follow the current culture.
	/// </summary>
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

		if (config.HasAdvancedAnalytics)
			features.Add("Advanced analytics");

		if (config.HasCustomDomain)
			features.Add("Custom domain");

		if (config.HasApiAccess)
			features.Add("API access");

		if (config.HasPrioritySupport)
			features.Add("Priority support");

		// The price is shown excluding VAT and formatted to two decimals, e.g. 29 becomes
		// "£29.00/month + VAT".
		return $"TorroZo {config.Tier} tier: {string.Join(", ", features)}. " +
			   $"£{config.MonthlyPriceExclVat:N2}/month + VAT.";
	}
}

/// <summary>
/// Result of subscription system initialization
/// </summary>
public class InitializeSubscriptionSystemResult
{
	public DbObjectId TorroZoMerchantId { get; set; }
	public List<(MerchantTier Tier, Product Product)> CreatedProducts { get; set; } = new();
	public List<(MerchantTier Tier, Product Product)> ExistingProducts { get; set; } = new();

	public int TotalProductsCreated => CreatedProducts.Count;
	public int TotalProductsExisting => ExistingProducts.Count;
	/// <summary>
	/// True when at least one product was created on this run. It stays false when every paid tier
	/// already existed.
	/// </summary>
	public bool IsNewSetup => TotalProductsCreated > 0;
}
