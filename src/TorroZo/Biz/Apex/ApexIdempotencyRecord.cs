namespace TorroZo.Biz.Apex;

/// <summary>A key seen in an idempotency scope, with the hash of its payload, until it expires.</summary>
public class ApexIdempotencyRecord : BaseEntity
{
    public string Scope { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string PayloadHash { get; set; } = string.Empty;

    public DateTime ExpiresAtUtc { get; set; }
}

/// <summary>What recording a key found: a new key, a replay of the same payload, or the key with another payload.</summary>
public enum ApexIdempotencyRecordOutcome
{
    Recorded,
    Duplicate,
    Conflicting
}
