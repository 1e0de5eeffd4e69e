namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>A customer group's new name, description and colour.</summary>
public class UpdateCustomerGroupDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Color { get; set; }
}
