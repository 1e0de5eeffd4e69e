namespace TorroZo.Common.Platform.Payments;

/// <summary>A way of paying that the platform offers.</summary>
public class PaymentSolution : BaseEntity
{
}
