namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>What a brand tag carries: its full name, website and manufacturer.</summary>
public class BrandData
{
    public string FullName { get; set; } = string.Empty;

    public string Website { get; set; } = string.Empty;

    public DbObjectId? ManufacturerId { get; set; }
}
