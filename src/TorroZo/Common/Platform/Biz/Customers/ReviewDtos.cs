namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>What a review is of.</summary>
public enum ReviewType
{
    Product,
    Merchant
}

/// <summary>Where a review stands in moderation.</summary>
public enum ReviewStatus
{
    Pending,
    Approved,
    Rejected
}

/// <summary>A review a customer writes.</summary>
public class CreateReviewRequest
{
    public DbObjectId EntityId { get; set; }
    public ReviewType Type { get; set; }
    public int Rating { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public List<string>? Images { get; set; }
}

/// <summary>A review.</summary>
public class ReviewResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId EntityId { get; set; }
    public ReviewType Type { get; set; }
    public DbObjectId CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int Rating { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public List<string>? Images { get; set; }
    public ReviewStatus Status { get; set; }
    public int HelpfulCount { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

/// <summary>Which reviews to list.</summary>
public class ListReviewsRequest
{
}

/// <summary>The review fields to change; null leaves a field as it is.</summary>
public class UpdateReviewRequest
{
    public int? Rating { get; set; }
    public string? Title { get; set; }
    public string? Comment { get; set; }
}

/// <summary>The moderator's decision on a review.</summary>
public class ModerateReviewRequest
{
    public ReviewStatus Status { get; set; }
}
