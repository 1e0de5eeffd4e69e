/*
 * Finds provisioning records by idempotency key, skipping records whose expiry is not after the
 * current UTC time; records are created through the inherited CreateAsync.
 */
using TorroZo.Biz.Slm;

namespace TorroZo.Data.Platform.Biz.Slm;

/// <summary>Provisioning answers by idempotency key; an expired one is no longer found.</summary>
public interface ISlmProvisioningIdempotencyRepository
{
    Task<SlmProvisioningIdempotencyRecord?> GetAsync(string idempotencyKey);

    Task<SlmProvisioningIdempotencyRecord> CreateAsync(SlmProvisioningIdempotencyRecord record);
}

public class SlmProvisioningIdempotencyRepository(PlatformDb db)
    : PlatformRepository<SlmProvisioningIdempotencyRecord>(db), ISlmProvisioningIdempotencyRepository
{
    /// <summary>
    /// A record whose ExpiresAtUtc equals the current time already counts as expired; expired
    /// records are only skipped here, not removed.
    /// </summary>
    public Task<SlmProvisioningIdempotencyRecord?> GetAsync(string idempotencyKey)
        => Db.GetQuery<SlmProvisioningIdempotencyRecord>()
            .Where(r => r.IdempotencyKey == idempotencyKey && r.ExpiresAtUtc > DateTime.UtcNow).FetchAsync();
}
