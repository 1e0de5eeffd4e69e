/*
 * Keeps one counter record per merchant for its sandbox tenants. Reading gives 0 when the merchant
 * has no record, and incrementing either creates the record at 1 or adds one to the stored count.
 */
using TorroZo.Biz.Slm;

namespace TorroZo.Data.Platform.Biz.Slm;

/// <summary>The sandbox tenants counted against each merchant.</summary>
public interface ISlmSandboxQuotaRepository
{
    Task<int> GetSandboxTenantCountAsync(string merchantId);

    Task IncrementSandboxTenantsAsync(string merchantId);
}

public class SlmSandboxQuotaRepository(PlatformDb db) : PlatformRepository<SlmSandboxQuota>(db), ISlmSandboxQuotaRepository
{
    public async Task<int> GetSandboxTenantCountAsync(string merchantId)
        => (await Db.GetQuery<SlmSandboxQuota>().Where(q => q.MerchantId == merchantId).FetchAsync())?.SandboxTenants ?? 0;

    public async Task IncrementSandboxTenantsAsync(string merchantId)
    {
        var quota = await Db.GetQuery<SlmSandboxQuota>().Where(q => q.MerchantId == merchantId).FetchAsync();
        if (quota == null)
        {
            // The first increment creates the record already at 1, so it returns here instead of
            // also adding one below.
            await CreateAsync(new SlmSandboxQuota { MerchantId = merchantId, SandboxTenants = 1 });
            return;
        }
        quota.SandboxTenants++;
        await UpdateAsync(quota);
    }
}
