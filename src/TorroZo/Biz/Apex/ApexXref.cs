namespace TorroZo.Biz.Apex;

/// <summary>The link between one of our entities and its counterpart at Apex.</summary>
public class ApexXref : BaseEntity
{
    public ApexXrefEntityKind EntityKind { get; set; }

    public string NexusEntityId { get; set; } = string.Empty;

    public string ApexEntityId { get; set; } = string.Empty;

    public ApexXrefCorrelationStatus CorrelationStatus { get; set; }

    public string? ProvisioningRequestId { get; set; }

    public string? StatusUrl { get; set; }

    public DateTime? LastReconciledAtUtc { get; set; }

    /// <summary>Why the link was last marked as drifted.</summary>
    public string? DriftReason { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>The kind of entity an <see cref="ApexXref"/> links.</summary>
public enum ApexXrefEntityKind
{
    Merchant
}

/// <summary>How sure a link is: matched from our submission, confirmed by Apex, or drifted apart.</summary>
public enum ApexXrefCorrelationStatus
{
    Matched,
    Confirmed,
    Drift
}

/// <summary>What storing a link did.</summary>
public enum ApexXrefUpsertStatus
{
    Inserted,
    Updated,
    Conflict
}

/// <summary>The outcome of storing a link; a conflict says why.</summary>
public sealed record ApexXrefUpsertResult(ApexXrefUpsertStatus Status, string? ConflictReason = null);
