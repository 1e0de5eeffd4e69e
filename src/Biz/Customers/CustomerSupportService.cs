/*
 * Handles support tickets by building TicketResponse and TicketReplyResponse objects in memory
 * instead of reading stored tickets. UpdateTicketAsync and AssignTicketAsync both start from
 * GetTicketAsync, which returns a fixed in-progress ticket under the requested id, and then change
 * fields on that object. Creation and replies echo request data with fresh ids and the current UTC
 * time, and nothing persists between calls.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Customers;

public class CustomerSupportService
{
    public CustomerSupportService(ILogger<CustomerSupportService> logger)
    {
    }

    public async Task<TicketResponse> CreateTicketAsync(CreateTicketRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        // The ticket number is TK- followed by a Guid in the "N" format, which is 32 hex digits
        // with no hyphens, so it differs on every call. A new ticket always starts as Open.
        return await Task.FromResult(new TicketResponse
        {
            Id = DbObjectId.NewId(),
            TicketNumber = $"TK-{Guid.NewGuid():N}",
            Subject = request.Subject,
            Description = request.Description,
            Category = request.Category,
            Priority = request.Priority,
            Status = TicketStatus.Open,
            CustomerId = customerId,
            CustomerName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public async Task<TicketResponse?> GetTicketAsync(DbObjectId ticketId, DbObjectId merchantId)
    {
        // Apart from the id, every field is fixed, including a newly generated CustomerId on each
        // call and a creation time two hours before now.
        return await Task.FromResult(new TicketResponse
        {
            Id = ticketId,
            TicketNumber = "TK-12345",
            Subject = "Product Issue",
            Description = "Having trouble with product",
            Category = TicketCategory.Product,
            Priority = TicketPriority.Medium,
            Status = TicketStatus.InProgress,
            CustomerId = DbObjectId.NewId(),
            CustomerName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow.AddHours(-2)
        });
    }

    public async Task<(List<TicketResponse> tickets, int total)> ListTicketsAsync(ListTicketsRequest request, DbObjectId merchantId)
    {
        var tickets = new List<TicketResponse>
        {
            new() { Id = DbObjectId.NewId(), TicketNumber = "TK-12345", Subject = "Billing Question", Category = TicketCategory.Billing, Priority = TicketPriority.Low, Status = TicketStatus.Open, CustomerName = "Alice", CreatedOnUtc = DateTime.UtcNow.AddHours(-1) }
        };
        // The total is the single entry built above, and the request does not filter it.
        return await Task.FromResult((tickets, tickets.Count));
    }

    public async Task<TicketResponse> UpdateTicketAsync(DbObjectId ticketId, UpdateTicketRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var response = await GetTicketAsync(ticketId, merchantId);

        // Status changes only when the request carries a value, while UpdatedOnUtc is refreshed on
        // every call.
        if (request.Status.HasValue) response.Status = request.Status.Value;
        response.UpdatedOnUtc = DateTime.UtcNow;

        return response;
    }

    public async Task<TicketReplyResponse> AddReplyAsync(DbObjectId ticketId, AddTicketReplyRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // A reply built here is always marked as a staff reply, with IsCustomer false and the
        // calling userId as its author.
        return await Task.FromResult(new TicketReplyResponse
        {
            Id = DbObjectId.NewId(),
            TicketId = ticketId,
            Message = request.Message,
            AuthorId = userId,
            AuthorName = "Support Agent",
            IsCustomer = false,
            Attachments = request.Attachments,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public async Task<TicketResponse> AssignTicketAsync(DbObjectId ticketId, AssignTicketRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var response = await GetTicketAsync(ticketId, merchantId);

        // The agent id is replaced with whatever the request holds, without looking at the current
        // assignment.
        response.AssignedAgentId = request.AgentId;
        response.UpdatedOnUtc = DateTime.UtcNow;

        return response;
    }
}
