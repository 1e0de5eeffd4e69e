using TorroZo.Biz.Customers;

namespace TorroZo.DTOs.Customers;

/// <summary>A customer as shown to callers, without the password hash.</summary>
public class CustomerDto
{
    public string Id { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string? FirstName { get; set; }

    public string? LastName { get; set; }
}

/// <summary>Maps customers to their DTO.</summary>
public static class CustomerDtoMapping
{
    public static CustomerDto ToDto(this Customer customer) => new()
    {
        Id = customer.Id.ToString(),
        Email = customer.Email,
        FirstName = customer.FirstName,
        LastName = customer.LastName
    };
}
