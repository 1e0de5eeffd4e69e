namespace TorroZo.Biz.Roles;

/// <summary>A named role of a tenant (Region) and the permissions it carries ("orders:read", "orders:*").</summary>
public class Role : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public List<string> Permissions { get; set; } = [];
}
