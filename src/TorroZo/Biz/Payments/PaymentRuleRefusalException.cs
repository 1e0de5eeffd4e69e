namespace TorroZo.Biz.Payments;

/// <summary>A payment rule refused the request; <see cref="Code"/> names the rule.</summary>
public class PaymentRuleRefusalException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
