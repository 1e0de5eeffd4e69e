using TorroZo.Common.Platform.Payments;

namespace TorroZo.Data.Platform.Payments;

/// <summary>Payment solutions, in the order they were stored.</summary>
public class PaymentSolutionRepository(PlatformDb db) : PlatformRepository<PaymentSolution>(db)
{
    public async Task<PaymentSolutionCollection> GetPaymentSolutionsAsync(PaymentSolutionQuery query)
        => new(await Db.GetQuery<PaymentSolution>().ToListAsync());
}
