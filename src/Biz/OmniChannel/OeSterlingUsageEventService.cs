/*
 * Records usage events against accounts and reads them back as filtered lists and spending totals,
 * with the injected repository doing storage. CreateAsync checks the account ID, the event type
 * and a non-negative amount, and stamps the current UTC time when no event date was set. The
 * recent and by-type queries fetch the whole filtered set (page 1, page size int.MaxValue), then
 * sort newest first and cut the result to the caller's limit in memory. The per-account total
 * comes from the repository, while the all-accounts total is summed in memory and skips reversed
 * events.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.OmniChannel;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.OmniChannel;

/// <summary>
/// Service layer for OeSterlingUsageEvent - wraps repository with business logic.
/// </summary>
public class OeSterlingUsageEventService : IOEliteService
{
    /// <summary>
    /// This is the only field; nothing is cached between calls.
    /// </summary>
    private readonly IOeSterlingUsageEventRepository _repository;
    
    public OeSterlingUsageEventService(
        IOeSterlingUsageEventRepository repository,
        ILogger<OeSterlingUsageEventService> logger)
    {
        _repository = repository;
    }

    /// <summary>Get usage event by ID.</summary>
    public async Task<OeSterlingUsageEvent?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>List usage events with filtering and pagination.</summary>
    public async Task<List<OeSterlingUsageEvent>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string? accountId = null,
        string? eventType = null)
    {
        return await _repository.ListAsync(page, pageSize, accountId, eventType);
    }

    /// <summary>Create a new usage event.</summary>
    public async Task<OeSterlingUsageEvent?> CreateAsync(OeSterlingUsageEvent evt)
    {
        // AccountId is converted with ToString before the blank check, so the test applies to its
        // text form.
        if (string.IsNullOrWhiteSpace(evt.AccountId.ToString()))
            throw new ArgumentException("Account ID is required");

        if (string.IsNullOrWhiteSpace(evt.EventType))
            throw new ArgumentException("Event type is required");

        // Only negative amounts are rejected, so an event with an Amount of 0 is accepted.
        if (evt.Amount < 0)
            throw new ArgumentException("Amount cannot be negative");

        // Set event date if not provided
        if (evt.EventDate == default)
            evt.EventDate = DateTime.UtcNow;

        // EventDate is always set by this point, because a default value (DateTime.MinValue) was
        // replaced with DateTime.UtcNow just above.
        return await _repository.CreateAsync(evt);
    }

    /// <summary>Delete usage event by ID.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Usage event ID is required");

        return await _repository.DeleteAsync(id);
    }

    /// <summary>Get total amount spent for a specific account.</summary>
    public async Task<decimal> GetTotalSpent(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
            throw new ArgumentException("Account ID is required");

        // The per-account total is left to the repository, while GetTotalSpentAllAccounts sums in
        // memory.
        return await _repository.TotalSpentAsync(accountId);
    }

    /// <summary>Get recent usage events for an account.</summary>
    public async Task<List<OeSterlingUsageEvent>> GetRecentEvents(string accountId, int limit = 10)
    {
        if (string.IsNullOrWhiteSpace(accountId))
            throw new ArgumentException("Account ID is required");

        // A limit of zero or less throws instead of returning an empty list.
        if (limit <= 0)
            throw new ArgumentException("Limit must be greater than zero");

        var events = await _repository.ListAsync(1, int.MaxValue, accountId: accountId);
        // Sorting happens after loading, so the limit picks the newest events overall. With 25
        // events and a limit of 10, the 10 latest EventDate values are returned; with fewer than
        // 10 events, all of them are returned.
        return events
            .OrderByDescending(e => e.EventDate)
            .Take(limit)
            .ToList();
    }

    /// <summary>Get events by type.</summary>
    public async Task<List<OeSterlingUsageEvent>> GetEventsByType(string eventType, int limit = 50)
    {
        if (string.IsNullOrWhiteSpace(eventType))
            throw new ArgumentException("Event type is required");

        if (limit <= 0)
            throw new ArgumentException("Limit must be greater than zero");

        // The named argument skips the accountId parameter, so only the event type filters the
        // listing.
        var events = await _repository.ListAsync(1, int.MaxValue, eventType: eventType);
        return events
            .OrderByDescending(e => e.EventDate)
            .Take(limit)
            .ToList();
    }

    /// <summary>Get total spent across all accounts, excluding reversed events.</summary>
    public async Task<decimal> GetTotalSpentAllAccounts()
    {
        var events = await _repository.ListAsync(1, int.MaxValue);
        // Reversed events are dropped before summing: amounts of 5 and 10 plus a reversed 20 give
        // 15, and no events give 0.
        return events
            .Where(e => !e.IsReversed)
            .Sum(e => e.Amount);
    }
}
