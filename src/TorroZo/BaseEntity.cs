using TorroZo.Common.Infrastructure;

namespace TorroZo;

/// <summary>
/// The base of every stored entity: its id, its status, and the tenant (region) that owns it.
/// </summary>
public abstract class BaseEntity
{
    public DbObjectId Id { get; set; }

    public EntityStatus Status { get; set; }

    public string? Region { get; set; }

    /// <summary>When the entity was first stored (UTC).</summary>
    public DateTime CreatedAt { get; set; }
}
