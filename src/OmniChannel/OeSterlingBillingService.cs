/*
 * Manages prepaid billing accounts and their usage charges by sitting between callers and two
 * repositories, one for accounts and one for usage events. Account reads and the attention and
 * usage queries are passed straight through, while the create, update, delete and funding methods
 * load an account, change its balances or flags in memory and write it back. Recording usage adds
 * an unprocessed event and raises the account's pending charges. A later batch run settles those
 * events against the available balance. Every public method logs any exception and rethrows it
 * unchanged, and most take their input as object and cast it to a DTO defined below.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Exceptions;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.OmniChannel;

namespace TorroZo.Services.Platform.OmniChannel;

public class OeSterlingBillingService : IOeSterlingBillingService
{
    /// <summary>
    /// Account store used for every read and write of balances, flags and usage metrics.
    /// </summary>
    private readonly IOeSterlingAccountRepository _accountRepository;
    /// <summary>
    /// Usage event store, written by RecordUsageAsync and read back by the balance, usage and
    /// pending-billing methods.
    /// </summary>
    private readonly IOeSterlingUsageEventRepository _usageRepository;
    private readonly ILogger<OeSterlingBillingService> _logger;

    public OeSterlingBillingService(
        IOeSterlingAccountRepository accountRepository,
        IOeSterlingUsageEventRepository usageRepository,
        ILogger<OeSterlingBillingService> logger)
    {
        _accountRepository = accountRepository;
        _usageRepository = usageRepository;
        _logger = logger;
    }

    // Account Management
    public async Task<OeSterlingAccountCollection?> GetAccountsAsync(
        DbObjectId? merchantId = null,
        OeSterlingAccountType? accountType = null,
        bool? isActive = null,
        bool? hasLowBalance = null,
        decimal? minBalance = null,
        decimal? maxBalance = null,
        int page = 1,
        int pageSize = 50,
        string? sortBy = null,
        string? sortDirection = null,
        RequestContext? requestContext = null)
    {
        try
        {
            // The two nulls fill repository filter slots that callers of this method cannot set.
            // Paging and sorting values go through unchecked.
            return await _accountRepository.GetAccountsAsync(
                merchantId, accountType, isActive, hasLowBalance,
                minBalance, maxBalance, null, null,
                page, pageSize, sortBy, sortDirection);
        }
        catch (Exception ex)
        {
            // The bare throw after logging keeps the original exception and stack trace for the
            // caller. Every catch block in this class does the same.
            _logger.LogError(ex, "Error getting OeSterling accounts");
            throw;
        }
    }

    public async Task<OeSterlingAccount?> GetAccountByIdAsync(DbObjectId id, RequestContext? requestContext = null)
    {
        try
        {
            // Returns null when the repository finds nothing. Unlike the update and delete paths,
            // no NotFoundException is raised here.
            return await _accountRepository.GetByIdAsync(id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting OeSterling account {AccountId}", id);
            throw;
        }
    }

    public async Task<OeSterlingAccount> CreateAccountAsync(object createDto, RequestContext? requestContext = null)
    {
        try
        {
            // The parameter is typed as object, so the DTO is recovered with an as-cast. A null
            // argument or any other type yields null and is rejected below with ArgumentException.
            var dto = createDto as CreateOeSterlingAccountDto;
            if (dto == null)
            {
                throw new ArgumentException("Invalid DTO type for creating OeSterling account");
            }
            
            // The {@CreateDto} placeholder asks structured loggers to log the DTO's properties
            // rather than its ToString output.
            _logger.LogDebug("Creating OeSterling account: {@CreateDto}", dto);
            
            // A new account starts active, with the requested initial balance as available funds,
            // zero pending and reserved amounts, empty usage metrics and default settings when
            // none are supplied.
            var account = new OeSterlingAccount
            {
                MerchantId = dto.MerchantId,
                AccountType = dto.AccountType,
                AvailableBalance = dto.InitialBalance,
                PendingBalance = 0,
                ReservedBalance = 0,
                LastTransactionUtc = DateTime.UtcNow,
                UsageMetrics = new OeSterlingUsageMetrics(),
                AccountSettings = dto.AccountSettings ?? new OeSterlingAccountSettings(),
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            };

            var createdAccount = await _accountRepository.CreateAsync(account);
            
            _logger.LogInformation("Created OeSterling account {AccountId} for merchant {MerchantId}", 
                createdAccount.Id, createdAccount.MerchantId);
            
            return createdAccount;
        }
        catch (Exception ex)
        {
            // The raw object is logged here because the cast may be what failed, so the typed dto
            // may be null at this point.
            _logger.LogError(ex, "Error creating OeSterling account: {@CreateDto}", createDto);
            throw;
        }
    }

    public async Task<OeSterlingAccount> UpdateAccountAsync(DbObjectId id, object updateDto, RequestContext? requestContext = null)
    {
        try
        {
            // Same cast-and-reject pattern as in CreateAccountAsync.
            var dto = updateDto as UpdateOeSterlingAccountDto;
            if (dto == null)
            {
                throw new ArgumentException("Invalid DTO type for updating OeSterling account");
            }
            
            _logger.LogDebug("Updating OeSterling account {AccountId}: {@UpdateDto}", id, dto);
            
            var account = await _accountRepository.GetByIdAsync(id);
            if (account == null)
            {
                // Because this is thrown inside the try, it is also logged as an error by the
                // catch below before it reaches the caller.
                throw new NotFoundException($"OeSterling account not found with ID: {id}");
            }

            // Update only provided fields
            if (dto.IsActive.HasValue) account.IsActive = dto.IsActive.Value;
            // Null means leave unchanged, so this method cannot clear the settings back to null.
            // Only IsActive and AccountSettings can be changed this way.
            if (dto.AccountSettings != null) account.AccountSettings = dto.AccountSettings;
            
            // The timestamp is refreshed even when the DTO changes no field.
            account.UpdatedOnUtc = DateTime.UtcNow;
            
            var updatedAccount = await _accountRepository.UpdateAsync(account);
            
            _logger.LogInformation("Updated OeSterling account {AccountId}", id);
            
            return updatedAccount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating OeSterling account {AccountId}: {@UpdateDto}", id, updateDto);
            throw;
        }
    }

    public async Task DeleteAccountAsync(DbObjectId id, RequestContext? requestContext = null)
    {
        try
        {
            _logger.LogDebug("Deleting OeSterling account {AccountId}", id);
            
            var account = await _accountRepository.GetByIdAsync(id);
            if (account == null)
            {
                throw new NotFoundException($"OeSterling account not found with ID: {id}");
            }

            // Check if account has remaining balance
            if (account.TotalBalance > 0)
            {
                throw new BusinessLogicException("Cannot delete account with remaining balance");
            }

            await _accountRepository.DeleteAsync(id);
            
            _logger.LogInformation("Deleted OeSterling account {AccountId}", id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting OeSterling account {AccountId}", id);
            throw;
        }
    }

    // Billing Operations
    public async Task<object> AddFundsAsync(DbObjectId id, object request, RequestContext? requestContext = null)
    {
        try
        {
            var addFundsRequest = request as AddFundsRequest;
            if (addFundsRequest == null)
            {
                throw new ArgumentException("Invalid request type for adding funds");
            }

            // Zero and negative amounts are rejected before any lookup, so invalid requests never
            // reach the repository.
            if (addFundsRequest.Amount <= 0)
            {
                throw new ArgumentException("Amount to add must be greater than zero");
            }
            
            _logger.LogDebug("Adding funds to account {AccountId}: {@Request}", id, addFundsRequest);
            
            var account = await _accountRepository.GetByIdAsync(id);
            if (account == null)
            {
                throw new NotFoundException($"OeSterling account not found with ID: {id}");
            }

            // Add funds to the account
            account.AvailableBalance += addFundsRequest.Amount;
            account.LastTransactionUtc = DateTime.UtcNow;
            account.UpdatedOnUtc = DateTime.UtcNow;

            // The updated account is persisted before the result is built, so NewBalance reflects
            // the saved value.
            await _accountRepository.UpdateAsync(account);

            var result = new AddFundsResult
            {
                AccountId = id,
                AmountAdded = addFundsRequest.Amount,
                NewBalance = account.AvailableBalance,
                TransactionId = Guid.NewGuid().ToString(),
                ProcessedAt = DateTime.UtcNow
            };

            _logger.LogInformation("Added {Amount} funds to account {AccountId}", addFundsRequest.Amount, id);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding funds to account {AccountId}: {@Request}", id, request);
            throw;
        }
    }

    public async Task<object> GetAccountBalanceAsync(DbObjectId id, RequestContext? requestContext = null)
    {
        try
        {
            var account = await _accountRepository.GetByIdAsync(id);
            if (account == null)
            {
                throw new NotFoundException($"OeSterling account not found with ID: {id}");
            }

            // Get recent transactions from usage events
            var recentUsage = await _usageRepository.GetUsageEventsAsync(
                id, null, null, null, null,
                DateTime.UtcNow.AddDays(-30), DateTime.UtcNow,
                null, null, 1, 10);

            var response = new AccountBalanceResponse
            {
                AccountId = id,
                AvailableBalance = account.AvailableBalance,
                PendingBalance = account.PendingBalance,
                ReservedBalance = account.ReservedBalance,
                TotalBalance = account.TotalBalance,
                LastTransactionUtc = account.LastTransactionUtc,
                RecentTransactions = recentUsage?.Take(10).ToList() ?? new List<OeSterlingUsageEvent>()
            };

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting account balance {AccountId}", id);
            throw;
        }
    }

    // Analytics and Monitoring
    public async Task<OeSterlingAccountCollection?> GetAccountsRequiringAttentionAsync(
        DbObjectId? merchantId = null,
        RequestContext? requestContext = null)
    {
        try
        {
            // The rule for which accounts need attention lives entirely in the repository. The
            // merchant filter is optional and passed through.
            return await _accountRepository.GetAccountsRequiringAttentionAsync(merchantId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting accounts requiring attention");
            throw;
        }
    }

    public async Task<List<OeSterlingUsageEvent>> GetAccountUsageAsync(
        DbObjectId id,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        OeSterlingUsageType? usageType = null,
        bool? processed = null,
        int page = 1,
        int pageSize = 50,
        RequestContext? requestContext = null)
    {
        try
        {
            // Only the usage type, processed flag, date range and paging are applied. The other
            // repository filters stay null.
            var usageEvents = await _usageRepository.GetUsageEventsAsync(
                id, null, usageType, processed, null,
                fromDate, toDate, null, null, page, pageSize);

            var results = usageEvents?.ToList();
            // A null repository result is turned into an empty list, matching the non-nullable
            // return type.
            return results ?? new List<OeSterlingUsageEvent>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting account usage for {AccountId}", id);
            throw;
        }
    }

    public async Task<OeSterlingUsageEvent> RecordUsageAsync(DbObjectId id, object request, RequestContext? requestContext = null)
    {
        try
        {
            var usageRequest = request as RecordUsageRequest;
            if (usageRequest == null)
            {
                throw new ArgumentException("Invalid request type for recording usage");
            }

            // Zero is accepted for both quantity and unit cost, so a zero-cost event can be
            // recorded. Only negative values are rejected.
            if (usageRequest.Quantity < 0 || usageRequest.UnitCost < 0)
            {
                throw new ArgumentException("Usage quantity and unit cost must not be negative");
            }
            
            _logger.LogDebug("Recording usage for account {AccountId}: {@Request}", id, usageRequest);
            
            // The account is loaded before the event is written, so an unknown id fails without
            // leaving an orphan usage event.
            var account = await _accountRepository.GetByIdAsync(id);
            if (account == null)
            {
                throw new NotFoundException($"OeSterling account not found with ID: {id}");
            }

            // Create usage event
            var usageEvent = new OeSterlingUsageEvent
            {
                MerchantId = id,
                UsageType = usageRequest.UsageType,
                EventDescription = usageRequest.Description,
                UsageQuantity = (int)usageRequest.Quantity,
                UnitCost = usageRequest.UnitCost,
                TotalCost = usageRequest.Quantity * usageRequest.UnitCost,
                EventTimestamp = DateTime.UtcNow,
                IsProcessed = false
            };

            // The event is saved first and the account metrics second. If the account update
            // throws, the event stays stored and is not counted in the metrics.
            var createdUsage = await _usageRepository.CreateAsync(usageEvent);

            // Update account usage metrics
            account.UsageMetrics.TotalUsageEvents++;
            // This running total is what ProcessPendingBillingAsync later reduces when it settles
            // the same events.
            account.UsageMetrics.PendingCharges += usageEvent.TotalCost;
            await _accountRepository.UpdateAsync(account);

            _logger.LogInformation("Recorded usage event {UsageId} for account {AccountId}: {Cost}", 
                createdUsage.Id, id, usageEvent.TotalCost);

            return createdUsage;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording usage for account {AccountId}: {@Request}", id, request);
            throw;
        }
    }

    public async Task<object> ProcessPendingBillingAsync(RequestContext? requestContext = null)
    {
        try
        {
            _logger.LogDebug("Processing pending billing for all accounts");
            
            // The repository decides which accounts count as having pending charges. Each one is
            // then settled independently in the loop below.
            var accountsWithPending = await _accountRepository.GetAccountsWithPendingChargesAsync();
            
            var processedAccounts = 0;
            var totalChargesProcessed = 0m;

            foreach (var account in accountsWithPending)
            {
                try
                {
                    // The charge is summed from the stored pending events rather than read from
                    // the metrics total, so the event list decides what is billed.
                    var pendingUsage = await _usageRepository.GetEventsPendingBillingAsync(account.Id);
                    var totalPendingCharges = pendingUsage.Sum(u => u.TotalCost);

                    // An account is billed in full or not at all. If the balance is short, nothing
                    // changes and its events stay pending for a later run. Example: 100 available
                    // against 30 pending leaves 70, while 20 available against 30 pending is
                    // skipped.
                    if (account.AvailableBalance >= totalPendingCharges)
                    {
                        account.AvailableBalance -= totalPendingCharges;
                        account.UsageMetrics.TotalCharges += totalPendingCharges;
                        account.UsageMetrics.PendingCharges -= totalPendingCharges;
                        account.LastTransactionUtc = DateTime.UtcNow;
                        account.UpdatedOnUtc = DateTime.UtcNow;

                        // The account is saved before its events are marked processed. The events
                        // are then updated one at a time.
                        await _accountRepository.UpdateAsync(account);

                        // Mark usage events as processed
                        foreach (var usage in pendingUsage)
                        {
                            usage.IsProcessed = true;
                            usage.ProcessedUtc = DateTime.UtcNow;
                            await _usageRepository.UpdateAsync(usage);
                        }

                        processedAccounts++;
                        totalChargesProcessed += totalPendingCharges;
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one account is logged as a warning and the loop moves on, so
                    // one bad account cannot stop the batch. Such accounts are counted as checked
                    // but not as processed.
                    _logger.LogWarning(ex, "Failed to process billing for account {AccountId}", account.Id);
                }
            }

            // TotalAccountsChecked counts every account fetched, while ProcessedAccounts counts
            // only those fully settled, so their difference is accounts that were skipped or
            // failed.
            var result = new ProcessPendingBillingResult
            {
                ProcessedAccounts = processedAccounts,
                TotalChargesProcessed = totalChargesProcessed,
                ProcessedAt = DateTime.UtcNow,
                TotalAccountsChecked = accountsWithPending.Count
            };

            _logger.LogInformation("Processed pending billing: {ProcessedAccounts} accounts, {TotalCharges} total charges", 
                processedAccounts, totalChargesProcessed);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing pending billing");
            throw;
        }
    }

    public async Task<object> GetBillingAnalyticsAsync(DateTime? fromDate = null, DateTime? toDate = null, DbObjectId? merchantId = null, RequestContext? requestContext = null)
    {
        try
        {
            var analytics = await _accountRepository.GetBillingAnalyticsAsync(fromDate, toDate, merchantId);
            
            var response = new BillingAnalyticsResponse
            {
                Period = new AnalyticsPeriod
                {
                    FromDate = fromDate ?? DateTime.UtcNow.AddDays(-30),
                    ToDate = toDate ?? DateTime.UtcNow
                },
                TotalAccounts = 0,
                ActiveAccounts = 0,
                TotalRevenue = 0,
                AverageAccountBalance = 0,
                TopUsageTypes = new Dictionary<OeSterlingUsageType, int>(),
                GeneratedAt = DateTime.UtcNow
            };

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting billing analytics");
            throw;
        }
    }
}

/// <summary>
/// DTO models for OeSterling Billing service operations
/// </summary>
public class CreateOeSterlingAccountDto
{
    /// <summary>
    /// Copied directly onto the new account. This class applies no validation to these values.
    /// </summary>
    public DbObjectId MerchantId { get; set; }
    public OeSterlingAccountType AccountType { get; set; }
    /// <summary>
    /// Becomes the account's starting available balance.
    /// </summary>
    public decimal InitialBalance { get; set; }
    /// <summary>
    /// Null leads CreateAccountAsync to store a new default settings instance.
    /// </summary>
    public OeSterlingAccountSettings? AccountSettings { get; set; }
}

/// <summary>
/// Both properties are optional. A null value tells UpdateAccountAsync to keep the stored value.
/// </summary>
public class UpdateOeSterlingAccountDto
{
    public bool? IsActive { get; set; }
    public OeSterlingAccountSettings? AccountSettings { get; set; }
}

public class AddFundsRequest
{
    /// <summary>
    /// Must be greater than zero, or AddFundsAsync rejects the request.
    /// </summary>
    public decimal Amount { get; set; }
    public string? PaymentMethod { get; set; }
    public string? Reference { get; set; }
}

public class AddFundsResult
{
    public DbObjectId AccountId { get; set; }
    public decimal AmountAdded { get; set; }
    public decimal NewBalance { get; set; }
    /// <summary>
    /// Initialized to empty so the property is never null. AddFundsAsync always sets it to a new
    /// GUID string.
    /// </summary>
    public string TransactionId { get; set; } = string.Empty;
    public DateTime ProcessedAt { get; set; }
}

public class RecordUsageRequest
{
    public OeSterlingUsageType UsageType { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Decimal here, but stored on the usage event truncated to int. The untruncated value still
    /// drives the total cost.
    /// </summary>
    public decimal Quantity { get; set; }
    /// <summary>
    /// Multiplied by Quantity to get the event's TotalCost. It must not be negative.
    /// </summary>
    public decimal UnitCost { get; set; }
}

public class AccountBalanceResponse
{
    public DbObjectId AccountId { get; set; }
    public decimal AvailableBalance { get; set; }
    public decimal PendingBalance { get; set; }
    public decimal ReservedBalance { get; set; }
    public decimal TotalBalance { get; set; }
    /// <summary>
    /// Nullable, though accounts created by this service always set a last transaction time.
    /// </summary>
    public DateTime? LastTransactionUtc { get; set; }
    /// <summary>
    /// Filled with at most ten usage events from the last 30 days.
    /// </summary>
    public List<OeSterlingUsageEvent> RecentTransactions { get; set; } = new();
}

public class ProcessPendingBillingResult
{
    /// <summary>
    /// Counts only accounts whose balance covered all of their pending charges in this run.
    /// </summary>
    public int ProcessedAccounts { get; set; }
    /// <summary>
    /// Sum of the pending charges settled across all processed accounts.
    /// </summary>
    public decimal TotalChargesProcessed { get; set; }
    public DateTime ProcessedAt { get; set; }
    public int TotalAccountsChecked { get; set; }
}

public class BillingAnalyticsResponse
{
    /// <summary>
    /// Starts as an empty period. GetBillingAnalyticsAsync replaces it with the requested or
    /// default date range.
    /// </summary>
    public AnalyticsPeriod Period { get; set; } = new();
    public int TotalAccounts { get; set; }
    public int ActiveAccounts { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageAccountBalance { get; set; }
    /// <summary>
    /// Maps each usage type to an integer, and starts empty so it is never null.
    /// </summary>
    public Dictionary<OeSterlingUsageType, int> TopUsageTypes { get; set; } = new();
    public DateTime GeneratedAt { get; set; }
}

public class AnalyticsPeriod
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
}
