namespace TorroZo.Common.Infrastructure;

/// <summary>The lifecycle state of a stored entity; a new entity is Active.</summary>
public enum EntityStatus
{
    Active,
    Inactive,
    Deleted
}
