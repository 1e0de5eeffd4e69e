namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>What a support ticket is about.</summary>
public enum TicketCategory
{
    Product,
    Billing,
    Shipping,
    Other
}

/// <summary>How urgent a support ticket is.</summary>
public enum TicketPriority
{
    Low,
    Medium,
    High,
    Urgent
}

/// <summary>Where a support ticket stands.</summary>
public enum TicketStatus
{
    Open,
    InProgress,
    Resolved,
    Closed
}

/// <summary>A support ticket a customer opens.</summary>
public class CreateTicketRequest
{
    public string Subject { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public TicketCategory Category { get; set; }
    public TicketPriority Priority { get; set; }
}

/// <summary>A support ticket.</summary>
public class TicketResponse
{
    public DbObjectId Id { get; set; }
    public string TicketNumber { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string? Description { get; set; }
    public TicketCategory Category { get; set; }
    public TicketPriority Priority { get; set; }
    public TicketStatus Status { get; set; }
    public DbObjectId CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public DbObjectId? AssignedAgentId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

/// <summary>Which tickets to list.</summary>
public class ListTicketsRequest
{
}

/// <summary>A new status for a ticket; null leaves it as it is.</summary>
public class UpdateTicketRequest
{
    public TicketStatus? Status { get; set; }
}

/// <summary>A reply to a ticket.</summary>
public class AddTicketReplyRequest
{
    public string Message { get; set; } = string.Empty;
    public List<string>? Attachments { get; set; }
}

/// <summary>The agent to handle a ticket; null for none.</summary>
public class AssignTicketRequest
{
    public DbObjectId? AgentId { get; set; }
}

/// <summary>A reply on a ticket.</summary>
public class TicketReplyResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId TicketId { get; set; }
    public string Message { get; set; } = string.Empty;
    public DbObjectId AuthorId { get; set; }
    public string AuthorName { get; set; } = string.Empty;
    public bool IsCustomer { get; set; }
    public List<string>? Attachments { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
