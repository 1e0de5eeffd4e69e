namespace TorroZo.Biz.Customers;

/// <summary>A customer's currency, language and newsletter choice.</summary>
public class CustomerPreferences
{
    public string? Currency { get; set; }

    public string? Language { get; set; }

    public bool NewsletterOptIn { get; set; }
}
