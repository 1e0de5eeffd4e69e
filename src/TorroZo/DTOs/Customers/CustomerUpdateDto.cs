namespace TorroZo.DTOs.Customers;

/// <summary>The customer fields to change; empty or null leaves a field as it is.</summary>
public class CustomerUpdateDto
{
    public string? Email { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public string? Phone { get; set; }

    public Address? Address { get; set; }

    public CustomerPreferencesDto? Preferences { get; set; }
}

/// <summary>The preferences to change; null leaves one as it is.</summary>
public class CustomerPreferencesDto
{
    public string? Currency { get; set; }

    public string? Language { get; set; }

    public bool? NewsletterOptIn { get; set; }
}
