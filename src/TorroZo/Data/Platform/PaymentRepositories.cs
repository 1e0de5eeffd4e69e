/*
 * Repositories for merchant gateway configurations, payout speed options, the tenant's payout
 * speed setting and payments, each derived from PlatformRepository. Both upserts find the stored
 * document by its natural key (merchant and gateway code, or the current tenant as Region) and
 * create it when none exists. Otherwise they copy the stored Id and creation times onto the
 * incoming object before replacing, and return null when the replace matches nothing. The tenant
 * is read from ITenantContext at each call.
 */
using TorroZo.Biz.Payments;
using TorroZo.Common.Security;

namespace TorroZo.Data.Platform;

/// <summary>Merchants' gateway configurations, one per merchant and gateway code.</summary>
public interface IMerchantGatewayConfigRepository
{
    Task<List<MerchantGatewayConfig>> ListByMerchantAsync(string merchantId);
    Task<MerchantGatewayConfig?> GetAsync(string merchantId, string gatewayCode);
    /// <summary>Stores the configuration in place of the merchant's one for the same gateway.</summary>
    Task<MerchantGatewayConfig?> UpsertAsync(MerchantGatewayConfig config);
}

public class MerchantGatewayConfigRepository(PlatformDb db) : PlatformRepository<MerchantGatewayConfig>(db), IMerchantGatewayConfigRepository
{
    public Task<List<MerchantGatewayConfig>> ListByMerchantAsync(string merchantId)
        => Db.GetQuery<MerchantGatewayConfig>().Where(c => c.MerchantId == merchantId).ToListAsync();

    public Task<MerchantGatewayConfig?> GetAsync(string merchantId, string gatewayCode)
        => Db.GetQuery<MerchantGatewayConfig>().Where(c => c.MerchantId == merchantId && c.GatewayCode == gatewayCode).FetchAsync();

    public async Task<MerchantGatewayConfig?> UpsertAsync(MerchantGatewayConfig config)
    {
        // When no configuration exists for the merchant and gateway pair, CreateAsync gives it a
        // new id and creation times if it lacks them.
        if (await GetAsync(config.MerchantId, config.GatewayCode) is not { } existing)
            return await CreateAsync(config);
        // Copying the Id makes UpdateAsync replace the stored document; copying both creation
        // times keeps the stored values instead of the caller's.
        config.Id = existing.Id;
        config.CreatedOnUtc = existing.CreatedOnUtc;
        config.CreatedAt = existing.CreatedAt;
        config.ModifiedOnUtc = DateTime.UtcNow;
        // Returns null when the replace matched no document with that id.
        return await UpdateAsync(config) ? config : null;
    }
}

/// <summary>The payout speeds the platform offers.</summary>
public interface IPayoutSpeedOptionRepository
{
    Task<List<PayoutSpeedOption>> ListAsync();
    Task<PayoutSpeedOption?> GetBySpeedAsync(PayoutSpeed speed);
}

public class PayoutSpeedOptionRepository(PlatformDb db) : PlatformRepository<PayoutSpeedOption>(db), IPayoutSpeedOptionRepository
{
    public Task<List<PayoutSpeedOption>> ListAsync() => Db.GetQuery<PayoutSpeedOption>().ToListAsync();

    public Task<PayoutSpeedOption?> GetBySpeedAsync(PayoutSpeed speed)
        => Db.GetQuery<PayoutSpeedOption>().Where(o => o.Speed == speed).FetchAsync();
}

/// <summary>The current tenant's payout speed selection.</summary>
public interface IPayoutSpeedSettingRepository
{
    Task<PayoutSpeedSetting?> GetAsync();
    Task<PayoutSpeedSetting?> UpsertAsync(PayoutSpeedSetting setting);
}

public class PayoutSpeedSettingRepository(PlatformDb db, ITenantContext tenantContext)
    : PlatformRepository<PayoutSpeedSetting>(db), IPayoutSpeedSettingRepository
{
    public Task<PayoutSpeedSetting?> GetAsync()
    {
        // The tenant is read at each call, so one repository instance follows whatever tenant the
        // context reports; the setting's Region holds that tenant id.
        var tenant = tenantContext.TenantId;
        return Db.GetQuery<PayoutSpeedSetting>().Where(s => s.Region == tenant).FetchAsync();
    }

    public async Task<PayoutSpeedSetting?> UpsertAsync(PayoutSpeedSetting setting)
    {
        // Region is set before both branches so the created or replaced document is stored under
        // the current tenant, whatever the caller put there.
        setting.Region = tenantContext.TenantId;
        if (await GetAsync() is not { } existing)
            return await CreateAsync(setting);
        setting.Id = existing.Id;
        setting.CreatedOnUtc = existing.CreatedOnUtc;
        setting.CreatedAt = existing.CreatedAt;
        setting.ModifiedOnUtc = DateTime.UtcNow;
        return await UpdateAsync(setting) ? setting : null;
    }
}

/// <summary>Payments; a list is filtered by order and customer when they are given.</summary>
public interface IPaymentDomainRepository
{
    Task<Payment?> CreateAsync(Payment payment);
    Task<Payment?> GetByIdAsync(string id);
    Task<List<Payment>> ListAsync(int page, int pageSize, string? orderId, string? customerId);
    /// <summary>The order's latest payment.</summary>
    Task<Payment?> GetByOrderIdAsync(string orderId);
    Task<bool> UpdateAsync(Payment payment);
}

public class PaymentDomainRepository(PlatformDb db) : PlatformRepository<Payment>(db), IPaymentDomainRepository
{
    /// <summary>
    /// Task&lt;T&gt; is invariant, so the base CreateAsync returning Task&lt;Payment&gt; cannot
    /// satisfy this Task&lt;Payment?&gt; member; this explicit implementation awaits it and passes
    /// the result on. GetByIdAsync and UpdateAsync come from the base class's public methods.
    /// </summary>
    async Task<Payment?> IPaymentDomainRepository.CreateAsync(Payment payment) => await CreateAsync(payment);

    public Task<List<Payment>> ListAsync(int page, int pageSize, string? orderId, string? customerId)
        => PageAsync(page, pageSize, p => (orderId == null || p.OrderId == orderId) && (customerId == null || p.CustomerId == customerId));

    /// <summary>
    /// Sorting by CreatedOnUtc descending puts the newest payment first, and FetchAsync returns
    /// that one.
    /// </summary>
    public Task<Payment?> GetByOrderIdAsync(string orderId)
        => Db.GetQuery<Payment>().Where(p => p.OrderId == orderId).OrderByDescending(p => p.CreatedOnUtc).FetchAsync();
}
