namespace TorroZo.Biz.Slm;

/// <summary>Origin refused a call because its idempotency key was used before with another body; a fresh key is needed.</summary>
public class IdempotencyKeyConflictException(string idempotencyKey)
    : Exception($"Idempotency key '{idempotencyKey}' was already used with a different request.")
{
    public string IdempotencyKey { get; } = idempotencyKey;
}
