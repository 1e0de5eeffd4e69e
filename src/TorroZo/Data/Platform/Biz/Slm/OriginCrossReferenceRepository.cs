/*
 * Creates cross-reference records between merchants and their provisioned tenants; the interface
 * asks only for creation, and the inherited CreateAsync supplies it.
 */
using TorroZo.Biz.Slm;

namespace TorroZo.Data.Platform.Biz.Slm;

/// <summary>Which Origin tenants each merchant was provisioned.</summary>
public interface IOriginCrossReferenceRepository
{
    Task<OriginCrossReference> CreateAsync(OriginCrossReference crossReference);
}

public class OriginCrossReferenceRepository(PlatformDb db) : PlatformRepository<OriginCrossReference>(db), IOriginCrossReferenceRepository
{
}
