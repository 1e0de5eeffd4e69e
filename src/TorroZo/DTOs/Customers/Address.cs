/*
 * Holds the parts of a postal address, and any of them may be null.
 */
namespace TorroZo.DTOs.Customers;

/// <summary>A customer's postal address.</summary>
public class Address
{
    public string? Street { get; set; }

    public string? Apartment { get; set; }

    public string? City { get; set; }

    public string? State { get; set; }

    public string? PostalCode { get; set; }

    public string? Country { get; set; }
}
