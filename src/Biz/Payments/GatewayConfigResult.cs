using Microsoft.Extensions.Logging;
using TorroZo.Biz.Payments;

namespace TorroZo.Services.Platform.Biz.Payments
{
    /// <summary>
    /// Result of a merchant gateway config operation: an outcome category plus the config
    /// returned by the operation, if any.
    /// </summary>
    /// <param name="Outcome">Resulting outcome category</param>
    /// <param name="Config">Config returned by the operation, if any</param>
    public sealed record GatewayConfigResult(
        GatewayConfigOutcome Outcome,
        MerchantGatewayConfig? Config = null);
}
