using TorroZo.Common.Platform.Security;

namespace TorroZo.Services.Platform.Security;

/// <summary>
/// Request model for data subject operations (portability, deletion, export)
/// </summary>
public class DataSubjectRequest
{
    /// <summary>
    /// Type of data subject (customer, user, merchant, etc.)
    /// </summary>
    public DataSubjectType SubjectType { get; set; }
    
    /// <summary>
    /// Unique identifier of the data subject
    /// </summary>
    public DbObjectId SubjectId { get; set; }
    
    /// <summary>
    /// Email address of the data subject
    /// </summary>
    public string SubjectEmail { get; set; } = string.Empty;
    
    /// <summary>
    /// Merchant who owns this customer data
    /// </summary>
    public DbObjectId? OwnerMerchantId { get; set; }
    
    /// <summary>
    /// User performing the request
    /// </summary>
    public DbObjectId? RequestedBy { get; set; }
    
    /// <summary>
    /// Type of request (Portability, Deletion, Export, etc.)
    /// </summary>
    public string RequestType { get; set; } = string.Empty;
    
    /// <summary>
    /// Legal basis for the request
    /// </summary>
    public string LegalBasis { get; set; } = string.Empty;
    
    /// <summary>
    /// Type of actor initiating the request (DataSubject, Admin, Merchant, etc.)
    /// </summary>
    public string ActorType { get; set; } = string.Empty;
    
    /// <summary>
    /// IP address of the request originator
    /// </summary>
    public string? IpAddress { get; set; }
    
    /// <summary>
    /// User agent of the request
    /// </summary>
    public string? UserAgent { get; set; }
    
    /// <summary>
    /// Additional metadata for the request
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
}

/// <summary>
/// Result model for data protection operations
/// </summary>
public class DataProtectionRequestResult
{
    /// <summary>
    /// Indicates if the request was successful
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Unique identifier for the request
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
    
    /// <summary>
    /// Method used for the operation (portability, deletion, anonymization, export)
    /// </summary>
    public string Method { get; set; } = string.Empty;
    
    /// <summary>
    /// Binary export data (if applicable)
    /// </summary>
    public byte[]? ExportData { get; set; }
    
    /// <summary>
    /// Export format used
    /// </summary>
    public string? ExportFormat { get; set; }
    
    /// <summary>
    /// List of collections that were processed
    /// </summary>
    public List<string> ProcessedCollections { get; set; } = new List<string>();
    
    /// <summary>
    /// List of fields that were anonymized
    /// </summary>
    public List<string> ProcessedFields { get; set; } = new List<string>();
    
    /// <summary>
    /// Compliance notes
    /// </summary>
    public string ComplianceNotes { get; set; } = string.Empty;
    
    /// <summary>
    /// Indicates if data was retained for analytics
    /// </summary>
    public bool RetainedForAnalytics { get; set; }
    
    /// <summary>
    /// Risk reduction description
    /// </summary>
    public string? RiskReduction { get; set; }
    
    /// <summary>
    /// Additional metadata
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
}

/// <summary>
/// Result model for data deletion operations
/// </summary>
public class DeletionResult
{
    /// <summary>
    /// Number of records deleted
    /// </summary>
    public int DeletedRecords { get; set; }
    
    /// <summary>
    /// List of collections that were affected
    /// </summary>
    public List<string> DeletedCollections { get; set; } = new List<string>();
}

/// <summary>
/// Compliance report for data protection requests
/// </summary>
public class ComplianceReport
{
    /// <summary>
    /// Report period
    /// </summary>
    public object ReportPeriod { get; set; } = new object();
    
    /// <summary>
    /// Merchant ID for the report
    /// </summary>
    public DbObjectId MerchantId { get; set; }
    
    /// <summary>
    /// Total number of requests
    /// </summary>
    public int TotalRequests { get; set; }
    
    /// <summary>
    /// Requests grouped by type
    /// </summary>
    public Dictionary<DataProtectionAction, long> RequestsByType { get; set; } = new Dictionary<DataProtectionAction, long>();
    
    /// <summary>
    /// Average processing time in hours
    /// </summary>
    public double AverageProcessingTime { get; set; }
    
    /// <summary>
    /// Compliance score (0-100)
    /// </summary>
    public double ComplianceScore { get; set; }
    
    /// <summary>
    /// List of recommendations
    /// </summary>
    public List<string> Recommendations { get; set; } = new List<string>();
    
    /// <summary>
    /// Anonymization rate percentage
    /// </summary>
    public double AnonymizationRate { get; set; }
}
