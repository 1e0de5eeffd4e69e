/*
 * Defines GatewayConfigOutcome, whose first member, Success, is what an unset outcome field reads
 * as.
 */
using TorroZo.Biz.Orion;
using TorroZo.Biz.Payments;
using TorroZo.Services.Platform.Biz.Orion;

namespace TorroZo.Services.Platform.Biz.Payments
{
    public enum GatewayConfigOutcome
    {
        Success,
        MerchantNotFound,
        PersistenceFailed
    }
}
