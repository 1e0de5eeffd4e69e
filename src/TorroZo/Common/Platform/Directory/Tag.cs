namespace TorroZo.Common.Platform.Directory;

/// <summary>A named tag (a brand, a customer group...) carrying data of its kind.</summary>
public class Tag<T> : BaseEntity where T : class
{
    public string Name { get; set; } = string.Empty;

    public T? TagData { get; set; }

    /// <summary>The merchant whose tag it is.</summary>
    public DbObjectId OwnerMerchantId { get; set; }

    public string? Description { get; set; }

    public string? Color { get; set; }
}
