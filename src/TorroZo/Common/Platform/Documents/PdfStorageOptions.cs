namespace TorroZo.Common.Platform.Documents;

/// <summary>Where a generated PDF is stored, whether it is public, and whom to call back when it is ready.</summary>
public class PdfStorageOptions
{
    public PdfStorageProvider Provider { get; set; }
    public string StoragePath { get; set; } = string.Empty;
    public bool PublicAccess { get; set; }
    public string? CallbackUrl { get; set; }
}
