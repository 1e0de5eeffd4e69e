namespace TorroZo.Common.Platform.Documents;

/// <summary>Where a PDF job stands; Failed and DeadLetter jobs may be retried.</summary>
public enum PdfGenerationStatus
{
    Queued,
    Processing,
    Completed,
    Failed,
    DeadLetter
}
