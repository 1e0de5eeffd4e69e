namespace TorroZo.Common.Platform.Documents;

/// <summary>The record of one PDF job: its status, its owner and the job as it was queued.</summary>
public class PdfGenerationResult : BaseEntity
{
    public string JobId { get; set; } = string.Empty;
    public new PdfGenerationStatus Status { get; set; }
    public PdfDocumentType DocumentType { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public PdfGenerationJob? OriginalJob { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public string? CorrelationId { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public int RetryCount { get; set; }
}
