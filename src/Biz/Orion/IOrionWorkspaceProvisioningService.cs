using TorroZo.Biz.Orion;

namespace TorroZo.Services.Platform.Biz.Orion
{
    /// <summary>
    /// Orchestrates lazy workspace provisioning: on first payment config save,
    /// creates the Orion tenant, promotes it to Production mode, obtains an API
    /// credential, and registers the Pulse worker node.
    /// </summary>
    public interface IOrionWorkspaceProvisioningService
    {
        /// <summary>
        /// Full lifecycle provisioning: tenant → promote → credential → worker.
        /// Idempotent — returns the existing link if already provisioned.
        /// When Orion is disabled or unreachable, saves a record with enrollment_status=failed.
        /// </summary>
        Task<OrionWorkspaceLink> ProvisionAsync(
            string merchantId,
            string merchantDisplayName,
            string contactEmail,
            string environment,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the workspace link for a merchant, or null if not provisioned.
        /// </summary>
        Task<OrionWorkspaceLink> GetStatusAsync(
            string merchantId,
            string environment,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Disables the workspace (worker node) without deleting the link.
        /// </summary>
        Task<OrionWorkspaceLink> DisableAsync(
            string merchantId,
            string environment,
            CancellationToken cancellationToken = default);
    }
}
