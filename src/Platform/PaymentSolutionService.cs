/*
 * Serves payment solution lookups by passing the query straight to the injected repository and
 * returning its task unchanged, with no awaiting, filtering or mapping of its own.
 */
using TorroZo.Common.Platform.Payments;
using TorroZo.Data.Platform.Payments;

namespace TorroZo.Services.Platform.Platform;

public class PaymentSolutionService : IOEliteService
{
    #region Constructor
    private readonly PaymentSolutionRepository _paymentSolutionRepository;
    
    public PaymentSolutionService(PaymentSolutionRepository paymentSolutionRepository)
    {
        _paymentSolutionRepository = paymentSolutionRepository;
    }

    #endregion

    
    public Task<PaymentSolutionCollection> GetPaymentSolutionsAsync(PaymentSolutionQuery paymentSolutionQuery)
    {
        return _paymentSolutionRepository.GetPaymentSolutionsAsync(paymentSolutionQuery);
    }
}
