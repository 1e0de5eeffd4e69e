namespace TorroZo.Biz.Tenant;

/// <summary>
/// A tenant of the platform: its name, domain, plan, lifecycle status, features and limits.
/// </summary>
public class Tenant : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string Domain { get; set; } = string.Empty;

    public string? Plan { get; set; }

    /// <summary>The tenant's lifecycle status as text (such as "active"), in place of the entity status.</summary>
    public new string Status { get; set; } = "active";

    public List<string> Features { get; set; } = [];

    public Dictionary<string, long> Limits { get; set; } = [];
}
