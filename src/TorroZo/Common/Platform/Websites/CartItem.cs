namespace TorroZo.Common.Platform.Websites;

/// <summary>A product a user put in a cart or on a wishlist at a merchant's shop.</summary>
public class CartItem : BaseEntity
{
    public DbObjectId MerchantId { get; set; }

    public DbObjectId? UserId { get; set; }

    public DbObjectId? ProductId { get; set; }

    public DbObjectId? ProductVariantId { get; set; }

    public CartType CartType { get; set; }

    public int Quantity { get; set; }

    public string? ProductName { get; set; }

    public CartItemPrice? Price { get; set; }

    public DateTime AddedOnUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>The price of a cart item.</summary>
public class CartItemPrice
{
    public decimal UnitPrice { get; set; }
}
