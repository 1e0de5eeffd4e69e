using TorroZo.DTOs.Customers;

namespace TorroZo.Biz.Customers;

/// <summary>
/// One request to erase a customer's personal data, unique by its request id, with the steps run so far;
/// Region holds the tenant that asked.
/// </summary>
public class CustomerErasureJob : BaseEntity
{
    public string RequestId { get; set; } = string.Empty;

    public DbObjectId CustomerId { get; set; }

    public string? RequestedBy { get; set; }

    public ErasureLegalBasis LegalBasis { get; set; }

    public new ErasureJobStatus Status { get; set; }

    public DateTime? EstimatedCompletionUtc { get; set; }

    public int ProgressPercent { get; set; }

    public List<string> FailedSteps { get; set; } = [];

    public List<ErasureStepResult> Steps { get; set; } = [];

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime? StartedAtUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    public bool OriginAuthNotificationFailed { get; set; }
}
