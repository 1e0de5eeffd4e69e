namespace TorroZo.Biz.Roles;

/// <summary>A named role.</summary>
public class Role : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }
}
