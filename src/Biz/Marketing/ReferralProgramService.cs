/*
 * Builds referral responses in memory with no storage behind them. Creating a referral returns a
 * Pending record with a new id for the given customer and email. Fetching one returns a Joined
 * record that carries the requested id, a newly generated referrer id and a creation time ten days
 * before now.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Services.Platform.Biz.Marketing;

public class ReferralProgramService
{
    public ReferralProgramService(ILogger<ReferralProgramService> logger)
    {
    }

    public async Task<ReferralResponse?> CreateReferralAsync(CreateReferralRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        return await Task.FromResult(new ReferralResponse
        {
            Id = DbObjectId.NewId(),
            ReferrerId = customerId,
            ReferredEmail = request.ReferredEmail,
            Status = ReferralStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public async Task<ReferralResponse?> GetReferralAsync(DbObjectId referralId, DbObjectId merchantId)
    {
        return await Task.FromResult(new ReferralResponse
        {
            Id = referralId,
            ReferrerId = DbObjectId.NewId(),
            ReferredEmail = "friend@example.com",
            Status = ReferralStatus.Joined,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-10)
        });
    }
}
