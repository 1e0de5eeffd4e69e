namespace TorroZo.Services.Platform.Identity;

using TorroZo.Biz.Origin;

/// <summary>
/// Service layer client for Origin Auth operations.
/// Handles enrollment, token management, and certificate issuance.
/// </summary>
public interface IOriginAuthClient
{
    /// <summary>
    /// Enroll a module with Origin Auth and obtain enrollment tokens.
    /// </summary>
    Task<OriginAuthResult> EnrollAsync(
        OriginEnrollmentRequest request,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Register a machine client with Origin Auth and obtain a client certificate.
    /// </summary>
    Task<OriginAuthResult> RegisterMachineClientAsync(
        string enrollmentId,
        OriginMachineClientRequest request,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get enrollment status and metadata.
    /// </summary>
    Task<OriginAuthResult> GetEnrollmentAsync(
        string enrollmentId,
        CancellationToken cancellationToken = default);
}
