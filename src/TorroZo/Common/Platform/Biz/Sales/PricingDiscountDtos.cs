namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>How a price rule changes a price.</summary>
public enum PriceRuleType
{
    Percentage,
    FixedAmount
}

/// <summary>A price rule to create.</summary>
public class CreatePriceRuleRequest
{
    public string Name { get; set; } = string.Empty;
    public PriceRuleType Type { get; set; }
    public decimal Value { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>A price rule.</summary>
public class PriceRuleResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public PriceRuleType Type { get; set; }
    public decimal Value { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>Which price rules to list.</summary>
public class ListPriceRulesRequest
{
}

/// <summary>How a discount code takes money off.</summary>
public enum DiscountType
{
    Percentage,
    FixedAmount
}

/// <summary>A discount code to create.</summary>
public class CreateDiscountCodeRequest
{
    public string Code { get; set; } = string.Empty;
    public DiscountType Type { get; set; }
    public decimal Value { get; set; }
    public int? MaxUses { get; set; }
    public bool IsActive { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>A discount code and how often it was used.</summary>
public class DiscountCodeResponse
{
    public DbObjectId Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public DiscountType Type { get; set; }
    public decimal Value { get; set; }
    public int UsedCount { get; set; }
    public int? MaxUses { get; set; }
    public bool IsActive { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>Which discount codes to list.</summary>
public class ListDiscountCodesRequest
{
}

/// <summary>A code a customer entered.</summary>
public class ValidateDiscountCodeRequest
{
    public string Code { get; set; } = string.Empty;
}
