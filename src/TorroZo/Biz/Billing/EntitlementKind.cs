namespace TorroZo.Biz.Billing;

/// <summary>A dimension of a tier's allowance, named as in 'billing:tiers:{tier}:limits'.</summary>
public enum EntitlementKind
{
    Products,
    Orders,
    Users,
    ApiCalls
}
