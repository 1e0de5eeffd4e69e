namespace TorroZo.Biz.Payments;

/// <summary>A gateway a merchant can configure.</summary>
public sealed record GatewayDefinition(string Code, string DisplayName);

/// <summary>
/// The payment gateways the platform supports: Apex, its payment provider, and the mock processor
/// for testing. Codes are matched ignoring case and surrounding blanks.
/// </summary>
public static class GatewayCatalog
{
    private static readonly GatewayDefinition[] Gateways =
    [
        new("apex", "Apex Payments"),
        new("mock", "Mock gateway (testing)")
    ];

    public static IEnumerable<string> Codes => Gateways.Select(g => g.Code);

    public static bool TryResolve(string? code, out GatewayDefinition definition)
    {
        definition = Gateways.FirstOrDefault(g => string.Equals(g.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase))!;
        return definition != null;
    }
}
