namespace TorroZo.Common.Platform.Websites;

/// <summary>Which list a cart item is on.</summary>
public enum CartType
{
    ShoppingCart,
    Wishlist
}
