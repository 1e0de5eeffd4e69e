namespace TorroZo.Biz.Apex;

/// <summary>
/// The setup state machine: which moves are allowed and which states are final. Active, Failed,
/// Rejected, Cancelled and Expired are terminal; a state never moves to itself.
/// </summary>
public static class MerchantProvisioningStates
{
    private static readonly Dictionary<MerchantProvisioningState, MerchantProvisioningState[]> Allowed = new()
    {
        [MerchantProvisioningState.Pending] =
        [
            MerchantProvisioningState.Validating, MerchantProvisioningState.Failed,
            MerchantProvisioningState.Cancelled, MerchantProvisioningState.Expired
        ],
        [MerchantProvisioningState.Validating] =
        [
            MerchantProvisioningState.ActionRequired, MerchantProvisioningState.Provisioning, MerchantProvisioningState.Failed,
            MerchantProvisioningState.Rejected, MerchantProvisioningState.Cancelled, MerchantProvisioningState.Expired
        ],
        [MerchantProvisioningState.ActionRequired] =
        [
            MerchantProvisioningState.Validating, MerchantProvisioningState.Failed, MerchantProvisioningState.Rejected,
            MerchantProvisioningState.Cancelled, MerchantProvisioningState.Expired
        ],
        [MerchantProvisioningState.Approved] =
        [
            MerchantProvisioningState.Provisioning, MerchantProvisioningState.Active, MerchantProvisioningState.Failed,
            MerchantProvisioningState.Cancelled
        ],
        [MerchantProvisioningState.Provisioning] =
        [
            MerchantProvisioningState.ActionRequired, MerchantProvisioningState.Approved, MerchantProvisioningState.Active,
            MerchantProvisioningState.Failed, MerchantProvisioningState.Rejected, MerchantProvisioningState.Cancelled,
            MerchantProvisioningState.Expired
        ]
    };

    public static bool IsTerminal(this MerchantProvisioningState state) =>
        state is MerchantProvisioningState.Active or MerchantProvisioningState.Failed or MerchantProvisioningState.Rejected
            or MerchantProvisioningState.Cancelled or MerchantProvisioningState.Expired;

    public static bool CanTransition(MerchantProvisioningState from, MerchantProvisioningState to) =>
        Allowed.TryGetValue(from, out var targets) && targets.Contains(to);

    /// <summary>Throws <see cref="MerchantProvisioningStateException"/> when the move is not allowed.</summary>
    public static void EnsureTransition(MerchantProvisioningState from, MerchantProvisioningState to)
    {
        if (!CanTransition(from, to))
            throw new MerchantProvisioningStateException($"A payment setup cannot move from {from} to {to}.");
    }
}

/// <summary>A payment setup was asked to make a move its state machine does not allow.</summary>
public class MerchantProvisioningStateException(string message) : Exception(message);
