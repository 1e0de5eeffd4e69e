/*
 * Serves loyalty programs and points by building response objects in memory. Reading a program
 * returns a fixed active program under the requested id, UpdateProgramAsync patches that result,
 * and the member listing returns two fixed entries. Awarding and redeeming points each produce one
 * transaction record, and its Type of Credit or Debit tells the two apart. No balance is read or
 * changed here.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Customers;

public class LoyaltyRewardsService
{
    public LoyaltyRewardsService(ILogger<LoyaltyRewardsService> logger)
    {
    }

    public async Task<LoyaltyProgramResponse> CreateProgramAsync(CreateLoyaltyProgramRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // A new program is active at once and has zero members, and PointsPerDollar and
        // TierBenefits are taken from the request as given.
        return await Task.FromResult(new LoyaltyProgramResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Description = request.Description,
            PointsPerDollar = request.PointsPerDollar,
            TierBenefits = request.TierBenefits,
            TotalMembers = 0,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public async Task<LoyaltyProgramResponse?> GetProgramAsync(DbObjectId programId, DbObjectId merchantId)
    {
        // Only the id comes from the caller, with 10 points per dollar, 5000 members and a
        // creation time six months before now.
        return await Task.FromResult(new LoyaltyProgramResponse
        {
            Id = programId,
            Name = "VIP Rewards Program",
            PointsPerDollar = 10,
            TotalMembers = 5000,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-6)
        });
    }

    public async Task<LoyaltyProgramResponse> UpdateProgramAsync(DbObjectId programId, UpdateLoyaltyProgramRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var response = await GetProgramAsync(programId, merchantId);

        // Name and PointsPerDollar change only when supplied, and no update timestamp is set here.
        if (request.Name != null) response.Name = request.Name;
        if (request.PointsPerDollar.HasValue) response.PointsPerDollar = request.PointsPerDollar.Value;

        return response;
    }

    public async Task<(List<CustomerLoyaltyResponse> customers, int total)> GetCustomerLoyaltyAsync(DbObjectId programId, CustomerLoyaltyRequest request, DbObjectId merchantId)
    {
        var customers = new List<CustomerLoyaltyResponse>
        {
            new() { CustomerId = DbObjectId.NewId(), CustomerName = "Alice Johnson", TotalPoints = 5000, PointsRedeemed = 1000, CurrentTier = TierLevel.Gold, JoinedOnUtc = DateTime.UtcNow.AddMonths(-3) },
            new() { CustomerId = DbObjectId.NewId(), CustomerName = "Bob Williams", TotalPoints = 12000, PointsRedeemed = 3000, CurrentTier = TierLevel.Platinum, JoinedOnUtc = DateTime.UtcNow.AddMonths(-8) }
        };
        // The total is the list length, 2, and the request is not used to filter or page the
        // entries.
        return await Task.FromResult((customers, customers.Count));
    }

    public async Task<PointsTransactionResponse> AwardPointsAsync(DbObjectId programId, AwardPointsRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // Points are copied as given, and the Credit type, not the sign of the number, marks this
        // as an award.
        return await Task.FromResult(new PointsTransactionResponse
        {
            Id = DbObjectId.NewId(),
            Type = TransactionType.Credit,
            Points = request.Points,
            Reason = request.Reason,
            TransactionDateUtc = DateTime.UtcNow
        });
    }

    public async Task<PointsTransactionResponse> RedeemPointsAsync(DbObjectId programId, RedeemPointsRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // Redeemed points keep the requested value and are marked Debit. The reason is built from
        // RewardType, so a reward type that renders as Discount gives "Redeemed for Discount".
        return await Task.FromResult(new PointsTransactionResponse
        {
            Id = DbObjectId.NewId(),
            Type = TransactionType.Debit,
            Points = request.Points,
            Reason = $"Redeemed for {request.RewardType}",
            TransactionDateUtc = DateTime.UtcNow
        });
    }
}
