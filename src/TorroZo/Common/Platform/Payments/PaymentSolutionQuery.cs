namespace TorroZo.Common.Platform.Payments;

/// <summary>A query for payment solutions; with no criteria it lists them all.</summary>
public class PaymentSolutionQuery
{
}
