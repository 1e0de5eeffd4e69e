using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Data.Platform;

/// <summary>Carrier credential configs: platform-shared by carrier code, customer-owned by tenant and id.</summary>
public interface ICarrierConfigRepository
{
    /// <summary>The platform config stored last for the carrier.</summary>
    Task<CarrierConfig?> GetPlatformAsync(string carrierCode);
    Task<CarrierConfig?> GetByoAsync(string tenantId, string configId);
    Task<CarrierConfig> CreateAsync(CarrierConfig config);
}

public class CarrierConfigRepository(PlatformDb db) : PlatformRepository<CarrierConfig>(db), ICarrierConfigRepository
{
    public async Task<CarrierConfig?> GetPlatformAsync(string carrierCode)
        => (await Db.GetQuery<CarrierConfig>()
            .Where(c => c.CarrierCode == carrierCode && c.AccountMode == CarrierAccountMode.PlatformShared)
            .ToListAsync()).LastOrDefault();

    public async Task<CarrierConfig?> GetByoAsync(string tenantId, string configId)
        => await GetByIdAsync(configId) is { AccountMode: CarrierAccountMode.CustomerOwned } config && config.TenantId == tenantId
            ? config
            : null;
}

/// <summary>Each tenant's account choice per carrier.</summary>
public interface ICarrierAccountSettingRepository
{
    Task<CarrierAccountSetting?> GetAsync(string tenantId, string carrierCode);
}

public class CarrierAccountSettingRepository(PlatformDb db)
    : PlatformRepository<CarrierAccountSetting>(db), ICarrierAccountSettingRepository
{
    public Task<CarrierAccountSetting?> GetAsync(string tenantId, string carrierCode)
        => Db.GetQuery<CarrierAccountSetting>().Where(s => s.TenantId == tenantId && s.CarrierCode == carrierCode).FetchAsync();
}

/// <summary>Handling-fee schedules; a tenant's active one has status Active.</summary>
public interface IHandlingFeeScheduleRepository
{
    Task<HandlingFeeSchedule?> GetActiveAsync(string tenantId);
}

public class HandlingFeeScheduleRepository(PlatformDb db)
    : PlatformRepository<HandlingFeeSchedule>(db), IHandlingFeeScheduleRepository
{
    public Task<HandlingFeeSchedule?> GetActiveAsync(string tenantId)
        => Db.GetQuery<HandlingFeeSchedule>().Where(s => s.TenantId == tenantId && s.Status == EntityStatus.Active).FetchAsync();
}

/// <summary>Handling-fee postings, unique by (tenant, event, subject); a reversal marks the posting Inactive.</summary>
public interface IHandlingFeePostingRepository
{
    Task<HandlingFeePosting?> GetAsync(string tenantId, HandlingFeeEventType eventType, string subjectId);
    /// <summary>Stores the posting; null when one already stands for its (tenant, event, subject).</summary>
    Task<HandlingFeePosting?> CreateAsync(HandlingFeePosting posting);
    /// <summary>Reverses the posting; false when there is none, or it is already reversed.</summary>
    Task<bool> ReverseAsync(string tenantId, HandlingFeeEventType eventType, string subjectId);
}

public class HandlingFeePostingRepository(PlatformDb db)
    : PlatformRepository<HandlingFeePosting>(db), IHandlingFeePostingRepository
{
    public Task<HandlingFeePosting?> GetAsync(string tenantId, HandlingFeeEventType eventType, string subjectId)
        => Db.GetQuery<HandlingFeePosting>()
            .Where(p => p.TenantId == tenantId && p.EventType == eventType && p.SubjectId == subjectId).FetchAsync();

    async Task<HandlingFeePosting?> IHandlingFeePostingRepository.CreateAsync(HandlingFeePosting posting)
        => await GetAsync(posting.TenantId, posting.EventType, posting.SubjectId) is null ? await CreateAsync(posting) : null;

    public async Task<bool> ReverseAsync(string tenantId, HandlingFeeEventType eventType, string subjectId)
    {
        var posting = await GetAsync(tenantId, eventType, subjectId);
        if (posting is not { Status: EntityStatus.Active })
            return false;
        posting.Status = EntityStatus.Inactive;
        return await UpdateAsync(posting);
    }
}

/// <summary>Rate-shopping quotes by cache key; an expired entry is not returned.</summary>
public interface IShippingRateCacheRepository
{
    Task<ShippingRateCacheEntry?> GetAsync(string cacheKey);
    /// <summary>Stores the entry in place of any other under its key.</summary>
    Task UpsertAsync(ShippingRateCacheEntry entry);
}

public class ShippingRateCacheRepository(PlatformDb db)
    : PlatformRepository<ShippingRateCacheEntry>(db), IShippingRateCacheRepository
{
    public Task<ShippingRateCacheEntry?> GetAsync(string cacheKey)
        => Db.GetQuery<ShippingRateCacheEntry>().Where(e => e.CacheKey == cacheKey && e.ExpiresAt > DateTime.UtcNow).FetchAsync();

    public async Task UpsertAsync(ShippingRateCacheEntry entry)
    {
        await Db.GetQuery<ShippingRateCacheEntry>().Where(e => e.CacheKey == entry.CacheKey).DeleteAsync();
        await CreateAsync(entry);
    }
}

/// <summary>Shipments, by id or by carrier and tracking number.</summary>
public interface IShipmentRepository
{
    Task<Shipment?> GetByIdAsync(string id);
    Task<bool> UpdateAsync(Shipment shipment);
    /// <summary>Saves the events and status a carrier reported.</summary>
    Task<bool> UpdateFromWebhookAsync(Shipment shipment);
    Task<Shipment?> GetByTrackingNumberAsync(string trackingNumber, string carrierCode);
}

public class ShipmentRepository(PlatformDb db) : PlatformRepository<Shipment>(db), IShipmentRepository
{
    public Task<bool> UpdateFromWebhookAsync(Shipment shipment) => UpdateAsync(shipment);

    public Task<Shipment?> GetByTrackingNumberAsync(string trackingNumber, string carrierCode)
        => Db.GetQuery<Shipment>().Where(s => s.TrackingNumber == trackingNumber && s.CarrierCode == carrierCode).FetchAsync();
}

/// <summary>Replay keys of the carrier webhook deliveries already processed.</summary>
public interface IShippingWebhookSignatureRepository
{
    /// <summary>Claims the key; false when it was claimed before.</summary>
    Task<bool> MarkProcessedAsync(string carrierCode, string replayKey, DateTime processedAtUtc);
    /// <summary>Gives the key back, so a retry of a delivery that was not applied is taken.</summary>
    Task ReleaseAsync(string carrierCode, string replayKey);
}

public class ShippingWebhookSignatureRepository(PlatformDb db)
    : PlatformRepository<ShippingWebhookSignature>(db), IShippingWebhookSignatureRepository
{
    public async Task<bool> MarkProcessedAsync(string carrierCode, string replayKey, DateTime processedAtUtc)
    {
        if (await Db.GetQuery<ShippingWebhookSignature>()
                .Where(s => s.CarrierCode == carrierCode && s.ReplayKey == replayKey).FetchAsync() is not null)
            return false;
        await CreateAsync(new ShippingWebhookSignature { CarrierCode = carrierCode, ReplayKey = replayKey, ProcessedAtUtc = processedAtUtc });
        return true;
    }

    public async Task ReleaseAsync(string carrierCode, string replayKey)
        => await Db.GetQuery<ShippingWebhookSignature>().Where(s => s.CarrierCode == carrierCode && s.ReplayKey == replayKey).DeleteAsync();
}
