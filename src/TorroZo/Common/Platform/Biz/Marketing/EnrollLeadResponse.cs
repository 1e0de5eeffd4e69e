namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Whether a lead was enrolled, and why not.</summary>
public class EnrollLeadResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? EnrollmentId { get; set; }
}
