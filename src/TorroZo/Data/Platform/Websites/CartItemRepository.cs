using TorroZo.Common.Platform.Websites;

namespace TorroZo.Data.Platform.Websites;

/// <summary>Cart and wishlist items, per merchant and user.</summary>
public class CartItemRepository(PlatformDb db) : PlatformRepository<CartItem>(db)
{
    /// <summary>The user's item of this product (and variant) on the list of the given type.</summary>
    public Task<CartItem?> FindExistingItemAsync(DbObjectId userId, DbObjectId merchantId, DbObjectId productId,
        DbObjectId? variantId, CartType cartType)
        => Db.GetQuery<CartItem>()
            .Where(i => i.UserId == userId && i.MerchantId == merchantId && i.ProductId == productId
                        && i.ProductVariantId == variantId && i.CartType == cartType)
            .FetchAsync();

    public Task<List<CartItem>> GetByUserIdAsync(DbObjectId userId, DbObjectId merchantId, CartType cartType)
        => Db.GetQuery<CartItem>().Where(i => i.UserId == userId && i.MerchantId == merchantId && i.CartType == cartType).ToListAsync();

    public Task<CartItem?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<CartItem>().Where(i => i.Id == id && i.MerchantId == merchantId).FetchAsync();

    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
        => (await Db.GetQuery<CartItem>().Where(i => i.Id == id && i.MerchantId == merchantId).DeleteAsync()).DeletedCount > 0;

    /// <summary>Removes the user's items of the given type; whether there were any.</summary>
    public async Task<bool> ClearCartAsync(DbObjectId userId, DbObjectId merchantId, CartType cartType)
        => (await Db.GetQuery<CartItem>().Where(i => i.UserId == userId && i.MerchantId == merchantId && i.CartType == cartType)
            .DeleteAsync()).DeletedCount > 0;
}
