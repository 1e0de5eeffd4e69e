namespace TorroZo.Biz.Categories;

/// <summary>A flat product category.</summary>
public class Category : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }
}
