/*
 * Classifies one Apex call result; the provisioning service branches only on Ok and Unavailable.
 */
namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>
/// Outcome of a single call through <see cref="IApexM2MClient"/>.
/// </summary>
public enum ApexM2MCallOutcome
{
    Ok = 0,
    Replayed = 1,
    Accepted = 2,
    Failed = 3,
    Unavailable = 4,
}
