namespace TorroZo.DTOs.Customers;

/// <summary>An accepted erasure request and when it is expected to finish.</summary>
public class CustomerErasureAcceptedDto
{
    public string RequestId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public DateTime? EstimatedCompletionUtc { get; set; }
}

/// <summary>Where an erasure request stands, step by step.</summary>
public class CustomerErasureStatusDto
{
    public string RequestId { get; set; } = string.Empty;

    public string CustomerId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public int ProgressPercent { get; set; }

    public List<string> FailedSteps { get; set; } = [];

    public List<ErasureStepDto> Steps { get; set; } = [];

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    public bool OriginAuthNotificationFailed { get; set; }
}

/// <summary>The outcome of one erasure step.</summary>
public class ErasureStepDto
{
    public string Step { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? Error { get; set; }

    public DateTime AtUtc { get; set; }
}
