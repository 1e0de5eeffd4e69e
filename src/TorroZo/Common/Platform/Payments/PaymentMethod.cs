namespace TorroZo.Common.Platform.Payments;

/// <summary>How a customer pays.</summary>
public enum PaymentMethod
{
    Card,
    BankTransfer,
    Cash
}
