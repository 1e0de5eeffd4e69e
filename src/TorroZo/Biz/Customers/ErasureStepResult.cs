namespace TorroZo.Biz.Customers;

/// <summary>The outcome of one step of an erasure job.</summary>
public class ErasureStepResult
{
    public string Step { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? Error { get; set; }

    public DateTime AtUtc { get; set; }
}
