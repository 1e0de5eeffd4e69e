namespace TorroZo.Common.Platform.Payments;

/// <summary>The payment solutions a query found.</summary>
public class PaymentSolutionCollection : List<PaymentSolution>
{
    public PaymentSolutionCollection(IEnumerable<PaymentSolution> solutions) : base(solutions)
    {
    }
}
