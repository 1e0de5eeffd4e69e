namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>How a segment's customers are chosen.</summary>
public enum SegmentType
{
    Behavioral,
    Demographic,
    Automatic
}

/// <summary>Where a segment stands.</summary>
public enum SegmentStatus
{
    Draft,
    Active,
    Archived
}

/// <summary>A customer segment to create.</summary>
public class CreateSegmentRequest
{
    public string Name { get; set; } = string.Empty;
    public SegmentType Type { get; set; }
    public string? Description { get; set; }

    /// <summary>The rules that choose the segment's customers, as JSON.</summary>
    public string? Criteria { get; set; }
}

/// <summary>A customer segment.</summary>
public class SegmentResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public SegmentType Type { get; set; }
    public string? Description { get; set; }
    public string? Criteria { get; set; }
    public SegmentStatus Status { get; set; }
    public int CustomerCount { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

/// <summary>Which segments to list.</summary>
public class ListSegmentsRequest
{
}

/// <summary>The segment fields to change; null leaves a field as it is.</summary>
public class UpdateSegmentRequest
{
    public string? Name { get; set; }
    public SegmentStatus? Status { get; set; }
}

/// <summary>Which of a segment's customers to list.</summary>
public class SegmentCustomersRequest
{
}

/// <summary>A customer in a segment.</summary>
public class SegmentCustomerResponse
{
    public DbObjectId CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public DateTime JoinedSegmentOnUtc { get; set; }
}
