namespace TorroZo.Biz.Settings;

/// <summary>A configuration value stored under a unique key, grouped by category.</summary>
public class Setting : BaseEntity
{
    public string Key { get; set; } = string.Empty;

    public string? Value { get; set; }

    public string? Category { get; set; }
}
