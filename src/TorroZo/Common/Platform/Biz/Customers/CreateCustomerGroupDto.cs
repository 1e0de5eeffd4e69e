namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>A new customer group: its name (unique within the merchant), description and colour.</summary>
public class CreateCustomerGroupDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Color { get; set; }
}
