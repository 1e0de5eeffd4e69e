namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>A product to put on the wishlist.</summary>
public class AddToWishlistRequest
{
    public DbObjectId ProductId { get; set; }
}

/// <summary>A page (from 1) of the wishlist.</summary>
public class ListWishlistRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>A product on a customer's wishlist.</summary>
public class WishlistItemResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId CustomerId { get; set; }
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal ProductPrice { get; set; }
    public string? Notes { get; set; }
    public DateTime AddedOnUtc { get; set; }
}
