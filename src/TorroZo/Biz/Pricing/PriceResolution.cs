namespace TorroZo.Biz.Pricing;

/// <summary>Where a resolved price came from.</summary>
public enum PriceSource
{
    ListPrice,
    CustomerPriceList,
    GroupPriceList
}

/// <summary>The unit price that applies to a customer for a quantity of one product, and its line total.</summary>
public record PriceResolution(
    DbObjectId ProductId,
    int Quantity,
    string Currency,
    decimal UnitPrice,
    decimal LineTotal,
    PriceSource Source,
    DbObjectId? PriceListId,
    string? CustomerGroupId);
