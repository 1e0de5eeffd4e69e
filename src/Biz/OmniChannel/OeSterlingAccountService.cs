/*
 * Validates account records and wallet movements before passing them to the injected repository,
 * and computes totals from repository listings. Create requires an owner ID, an owner type and an
 * account number, then loads all accounts (page 1, page size int.MaxValue) to refuse a number
 * already present, ignoring case. Wallet credit and withdrawal share the same argument checks:
 * account ID, wallet name and a positive amount. The arithmetic on the amount happens inside the
 * repository call. Totals and owner lookups also fetch the whole filtered set in one call and work
 * on it in memory.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.OmniChannel;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.OmniChannel;

/// <summary>
/// Service layer for OeSterlingAccount - wraps repository with business logic.
/// </summary>
public class OeSterlingAccountService : IOEliteService
{
    /// <summary>
    /// This is the sole field, so each method's result comes from its repository calls alone.
    /// </summary>
    private readonly IOeSterlingAccountRepository _repository;
    
    public OeSterlingAccountService(
        IOeSterlingAccountRepository repository,
        ILogger<OeSterlingAccountService> logger)
    {
        _repository = repository;
    }

    /// <summary>Get account by ID.</summary>
    public async Task<OeSterlingAccount?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>List accounts with filtering and pagination.</summary>
    public async Task<List<OeSterlingAccount>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string? ownerId = null,
        string? ownerType = null)
    {
        return await _repository.ListAsync(page, pageSize, ownerId, ownerType);
    }

    /// <summary>Create a new account.</summary>
    public async Task<OeSterlingAccount?> CreateAsync(OeSterlingAccount account)
    {
        // OwnerId is converted with ToString before the blank test, so the check applies to its
        // string form.
        if (string.IsNullOrWhiteSpace(account.OwnerId.ToString()))
            throw new ArgumentException("Owner ID is required");

        if (string.IsNullOrWhiteSpace(account.OwnerType))
            throw new ArgumentException("Owner type is required");

        // All three required-field checks run before the duplicate scan, so invalid input never
        // triggers the full listing.
        if (string.IsNullOrWhiteSpace(account.AccountNumber))
            throw new ArgumentException("Account number is required");

        // Check if account number already exists
        var existing = (await _repository.ListAsync(1, int.MaxValue))
            .FirstOrDefault(a => a.AccountNumber.Equals(account.AccountNumber, StringComparison.OrdinalIgnoreCase));
        // Account numbers are matched without regard to case: 'AC-100' and 'ac-100' collide, and
        // the create throws InvalidOperationException.
        if (existing != null)
            throw new InvalidOperationException($"Account with number '{account.AccountNumber}' already exists");

        return await _repository.CreateAsync(account);
    }

    /// <summary>Update account with validation.</summary>
    public async Task<bool> UpdateAsync(OeSterlingAccount account)
    {
        // Update checks only the ID and the account number; the owner fields and the uniqueness of
        // the number are not checked again here.
        if (string.IsNullOrWhiteSpace(account.Id))
            throw new ArgumentException("Account ID is required");

        if (string.IsNullOrWhiteSpace(account.AccountNumber))
            throw new ArgumentException("Account number is required");

        return await _repository.UpdateAsync(account);
    }

    /// <summary>Delete account by ID.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Account ID is required");

        return await _repository.DeleteAsync(id);
    }

    /// <summary>Add credit to account by wallet name.</summary>
    public async Task<bool> AddToWallet(string accountId, string walletName, decimal amount)
    {
        if (string.IsNullOrWhiteSpace(accountId))
            throw new ArgumentException("Account ID is required");

        if (string.IsNullOrWhiteSpace(walletName))
            throw new ArgumentException("Wallet name is required");

        // Zero and negative amounts throw. A debit is made by calling WithdrawFromWallet with a
        // positive amount, not by passing a negative one here.
        if (amount <= 0)
            throw new ArgumentException("Amount must be greater than zero");

        return await _repository.AddToWalletAsync(accountId, walletName, amount);
    }

    /// <summary>Withdraw from account by wallet name with balance check.</summary>
    public async Task<bool> WithdrawFromWallet(string accountId, string walletName, decimal amount)
    {
        if (string.IsNullOrWhiteSpace(accountId))
            throw new ArgumentException("Account ID is required");

        if (string.IsNullOrWhiteSpace(walletName))
            throw new ArgumentException("Wallet name is required");

        // The rules match AddToWallet. The positive amount goes to a separate repository call
        // rather than being negated, and the method returns whatever bool that call reports.
        if (amount <= 0)
            throw new ArgumentException("Amount must be greater than zero");

        return await _repository.WithdrawFromWalletAsync(accountId, walletName, amount);
    }

    /// <summary>Get account balance.</summary>
    public async Task<decimal> GetBalance(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
            throw new ArgumentException("Account ID is required");

        // A single account's balance comes straight from the repository, whereas GetTotalBalance
        // sums TotalBalance values in memory.
        return await _repository.GetBalanceAsync(accountId);
    }

    /// <summary>Get total balance across all accounts.</summary>
    public async Task<decimal> GetTotalBalance()
    {
        // Loading every account as one page of int.MaxValue size makes the sum cover all of them.
        var accounts = await _repository.ListAsync(1, int.MaxValue);
        // A sum over an empty list is 0; totals of 120.50 and 79.50 give 200.00.
        return accounts.Sum(a => a.TotalBalance);
    }

    /// <summary>Get accounts by owner ID and type.</summary>
    public async Task<List<OeSterlingAccount>> GetAccountsByOwner(string ownerId, string ownerType)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
            throw new ArgumentException("Owner ID is required");

        if (string.IsNullOrWhiteSpace(ownerType))
            throw new ArgumentException("Owner type is required");

        // Both filters are required here, unlike ListAsync, where either may be null.
        return await _repository.ListAsync(1, int.MaxValue, ownerId, ownerType);
    }
}
