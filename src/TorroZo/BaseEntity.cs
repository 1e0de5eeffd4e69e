using TorroZo.Common.Infrastructure;

namespace TorroZo;

/// <summary>
/// The base of every stored entity: its id, its status, the tenant (region) that owns it, and when it was stored and changed.
/// </summary>
public abstract class BaseEntity
{
    public DbObjectId Id { get; set; }

    public EntityStatus Status { get; set; }

    public string? Region { get; set; }

    /// <summary>When the entity was first stored; set on create when not given.</summary>
    public DateTime CreatedOnUtc { get; set; }

    public DateTime? ModifiedOnUtc { get; set; }

    /// <summary>When the entity was first stored (UTC), under the name some callers read.</summary>
    public DateTime CreatedAt { get; set; }
}
