/*
 * Stores wishlist entries as CartItem rows tagged CartType.Wishlist and reuses the cart repository
 * for lookup, listing, deletion and clearing. Adding first checks for an existing row and then
 * confirms the product through ProductService before creating one, so adding the same product
 * again returns the existing entry. Every result passes through MapToResponse, which fills
 * defaults for missing fields.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Websites;
using TorroZo.Services.Platform.Biz.Products;
using TorroZo.Services;

namespace TorroZo.Services.Platform.Biz.Customers;

public class WishlistService : IOEliteService
{
    private readonly CartItemRepository _cartItemRepository;
    private readonly ProductService _productService;

    public WishlistService(
        ILogger<WishlistService> logger,
        CartItemRepository cartItemRepository,
        ProductService productService)
    {
        _cartItemRepository = cartItemRepository;
        _productService = productService;
    }

    /// <summary>
    /// Adds a product to wishlist. Creates wishlist item if it doesn't exist.
    /// </summary>
    public async Task<WishlistItemResponse> AddItemAsync(AddToWishlistRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        // Check if already in wishlist
        var existingItem = await _cartItemRepository.FindExistingItemAsync(
            customerId,
            merchantId,
            request.ProductId,
            null,
            CartType.Wishlist);

        // A repeat add returns the stored entry unchanged instead of creating a second row.
        if (existingItem != null)
        {
            return MapToResponse(existingItem);
        }

        // Get product for validation
        var product = await _productService.GetByIdAsync(request.ProductId.ToString());
        // The product is looked up by the string form of its id, and an unknown product stops the
        // add before anything is written.
        if (product == null)
            throw new InvalidOperationException("Product not found");

        // Create new wishlist item using CartItem entity
        var itemEntity = new CartItem
        {
            MerchantId = merchantId,
            UserId = customerId,
            ProductId = request.ProductId,
            CartType = CartType.Wishlist,
            Quantity = 1,
            ProductName = product.Name
        };

        // The new row always holds Quantity 1 and the product name as it was at the moment of
        // adding.
        var createdItem = await _cartItemRepository.CreateAsync(itemEntity);

        if (createdItem == null)
            throw new InvalidOperationException("Failed to create wishlist item");

        return MapToResponse(createdItem);
    }

    /// <summary>
    /// Lists all items in customer's wishlist
    /// </summary>
    public async Task<(List<WishlistItemResponse> Items, int TotalCount)> ListItemsAsync(ListWishlistRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        var allItems = await _cartItemRepository.GetByUserIdAsync(customerId, merchantId, CartType.Wishlist);
        // Pages are 1-based, so Page 3 with PageSize 20 gives a skip of 40 and returns entries 41
        // to 60. The page is cut in memory after every wishlist row has been loaded.
        var skip = (request.Page - 1) * request.PageSize;
        var pageItems = allItems.Skip(skip).Take(request.PageSize).ToList();

        var items = pageItems.Select(MapToResponse).ToList();
        // The count covers the whole wishlist, not just the page, so callers can work out the
        // number of pages.
        return (items, allItems.Count);
    }

    /// <summary>
    /// Removes an item from wishlist
    /// </summary>
    public async Task<bool> RemoveItemAsync(DbObjectId itemId, DbObjectId merchantId, DbObjectId customerId)
    {
        // Verify item exists and belongs to customer
        var item = await _cartItemRepository.GetByIdAsync(itemId, merchantId);
        // A missing item, an item owned by another customer and a non-wishlist cart row all raise
        // the same exception, so a caller cannot tell these cases apart.
        if (item == null || item.UserId != customerId || item.CartType != CartType.Wishlist)
            throw new UnauthorizedAccessException("Wishlist item not found or access denied");

        return await _cartItemRepository.DeleteAsync(itemId, merchantId);
    }

    /// <summary>
    /// Clears entire wishlist for a customer
    /// </summary>
    public async Task<bool> ClearWishlistAsync(DbObjectId merchantId, DbObjectId customerId)
    {
        // Only rows of CartType.Wishlist for this customer and merchant are targeted, and the
        // result is the repository's own success flag.
        return await _cartItemRepository.ClearCartAsync(customerId, merchantId, CartType.Wishlist);
    }

    /// <summary>
    /// Maps CartItem entity to WishlistItemResponse DTO
    /// </summary>
    private static WishlistItemResponse MapToResponse(CartItem item)
    {
        // A missing user or product id maps to DbObjectId.Empty, a missing name to an empty string
        // and a missing price to 0, and Notes is always null.
        return new WishlistItemResponse
        {
            Id = item.Id,
            CustomerId = item.UserId ?? DbObjectId.Empty,
            ProductId = item.ProductId ?? DbObjectId.Empty,
            ProductName = item.ProductName ?? string.Empty,
            ProductPrice = item.Price?.UnitPrice ?? 0,
            Notes = null,
            AddedOnUtc = item.AddedOnUtc
        };
    }
}
