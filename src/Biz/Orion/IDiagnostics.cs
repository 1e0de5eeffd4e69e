/*
 * Lets startup code report, through one flag, whether the data plane is ready.
 */
namespace TorroZo.Services.Platform.Biz.Orion;

public interface IDiagnostics
{
    /// <summary>
    /// Call once at boot when Orion schema + provider wiring have completed.
    /// </summary>
    void MarkDataPlaneReady(bool ready);
}
