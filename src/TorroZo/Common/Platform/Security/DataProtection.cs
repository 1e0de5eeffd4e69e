namespace TorroZo.Common.Platform.Security;

public enum DataSubjectType
{
    Merchant,
    Customer
}

public enum DataProtectionAction
{
    ViewData,
    ExportData,
    DeleteData,
    UpdateData,
    RestrictProcessing,
    ObjectToProcessing,
    AnonymizeData
}

public enum DataProtectionRequestStatus
{
    InProgress,
    Completed,
    Failed
}

/// <summary>One data-subject request (GDPR) and how it was handled.</summary>
public class DataProtectionAuditLog : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DataSubjectType SubjectType { get; set; }
    public DbObjectId? SubjectMerchantId { get; set; }
    public DbObjectId? SubjectCustomerId { get; set; }
    public string SubjectEmail { get; set; } = string.Empty;
    public DataProtectionAction Action { get; set; }
    public string LegalBasis { get; set; } = string.Empty;
    public new DataProtectionRequestStatus Status { get; set; }
    public DbObjectId? PerformedBy { get; set; }
    public string ActorType { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime? ProcessedOnUtc { get; set; }
    public Dictionary<string, object> Metadata { get; set; } = new();
}

/// <summary>
/// The collections that hold a merchant's or a customer's personal data, with what each holds; a
/// data-subject erasure walks them in this order.
/// </summary>
public static class DataProtectionEntityMap
{
    public static readonly IReadOnlyDictionary<string, string> MerchantDataEntities = new Dictionary<string, string>
    {
        ["core_merchants"] = "merchant account",
        ["security_auth_credentials"] = "sign-in credentials of the merchant's contacts",
        ["core_contacts"] = "merchant contacts",
        ["core_addresses"] = "merchant addresses"
    };

    public static readonly IReadOnlyDictionary<string, string> CustomerDataEntities = new Dictionary<string, string>
    {
        ["core_contacts"] = "customer contacts (found by the customer's email)",
        ["biz_customers"] = "customer profile",
        ["core_addresses"] = "customer addresses",
        ["biz_sales_orders"] = "sales orders",
        ["payments_transactions"] = "payment transactions",
        ["biz_subscriptions"] = "subscriptions",
        ["marketing_customer_segments"] = "customer segments"
    };
}

/// <summary>A caller of the platform's API, known by its key, and the origins it may call from.</summary>
public class AppClient : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    /// <summary>Origins (such as https://shop.example) the client may send from; empty allows any.</summary>
    public List<string> AllowedOrigins { get; set; } = new();
}
