namespace TorroZo.Common.Platform.Documents;

/// <summary>A job for the PDF worker: render a template with the given data and store the file.</summary>
public class PdfGenerationJob
{
    public string JobId { get; set; } = string.Empty;
    public PdfDocumentType DocumentType { get; set; }
    public string TemplateId { get; set; } = string.Empty;
    public string OwnerMerchantId { get; set; } = string.Empty;
    /// <summary>The template's data as JSON.</summary>
    public string DataJson { get; set; } = "{}";
    public PdfGenerationOptions Options { get; set; } = new();
    public PdfStorageOptions Storage { get; set; } = new();
    public string? CorrelationId { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public int RetryCount { get; set; }
}
