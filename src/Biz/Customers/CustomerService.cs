/*
 * Manages customer records over the repository, with a cache keyed both by id and by email. Reads
 * go through GetOrSetAsync with a 30-minute expiry. Writes hash the password and enforce email
 * uniqueness, then set or remove the affected cache keys so that later reads do not return stale
 * data. UpdateAsync applies only the non-empty DTO fields, including the nested address and
 * preferences. It reports a duplicate email by throwing ConflictException, whereas CreateAsync
 * returns null.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Customers;
using TorroZo.Common.Exceptions;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Customers;
using TorroZo.Services.Platform.Caching;

namespace TorroZo.Services.Platform.Biz.Customers;

public class CustomerService : IScopedService, IOEliteService
{
    private readonly ICustomerRepository _repository;
    private readonly IPlatformCacheService _cache;
    private readonly ILogger<CustomerService> _logger;
    private readonly IPasswordHasher _passwordHasher;

    public CustomerService(
        ICustomerRepository repository,
        IPlatformCacheService cache,
        ILogger<CustomerService> logger,
        IPasswordHasher passwordHasher)
    {
        _repository = repository;
        _cache = cache;
        _logger = logger;
        _passwordHasher = passwordHasher;
    }

    /// <summary>
    /// On a cache miss, the factory logs and loads the customer from the repository, and the result
    /// is stored for 30 minutes.
    /// </summary>
    public async Task<Customer?> GetByIdAsync(string id)
    {
        return await _cache.GetOrSetAsync(
            CacheKeys.CustomerByIdKey(id),
            async () =>
            {
                _logger.LogDebug("Cache miss for customer {CustomerId}, fetching from database", id);
                return await _repository.GetByIdAsync(id);
            },
            TimeSpan.FromMinutes(30)
        );
    }

    /// <summary>
    /// Follows the same read-through pattern as GetByIdAsync, keyed by the email exactly as passed
    /// in.
    /// </summary>
    public async Task<Customer?> GetByEmailAsync(string email)
    {
        return await _cache.GetOrSetAsync(
            CacheKeys.CustomerByEmailKey(email),
            async () =>
            {
                _logger.LogDebug("Cache miss for customer email {Email}, fetching from database", email);
                return await _repository.GetByEmailAsync(email);
            },
            TimeSpan.FromMinutes(30)
        );
    }

    public async Task<List<Customer>> ListAsync(int page = 1, int pageSize = 20, string? search = null)
    {
        // Clamp values to prevent negative skip and overly large pages
        if (page < 1) page = 1;
        // Example: page 0 becomes 1, pageSize 0 becomes 20, and pageSize 500 becomes 100.
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;

        return await _repository.ListAsync(page, pageSize, search);
    }

    public async Task<Customer?> CreateAsync(Customer customer)
    {
        // Hash password before creating
        if (!string.IsNullOrEmpty(customer.PasswordHash))
        {
            // On input PasswordHash holds the plaintext, which is replaced in place by its hash;
            // an empty value is left alone. Hashing runs before the duplicate check, so the
            // caller's object is changed even when creation is rejected.
            customer.PasswordHash = _passwordHasher.HashPassword(customer.PasswordHash);
        }

        // Check for email uniqueness before creating
        var existingCustomer = await _repository.GetByEmailAsync(customer.Email);
        // A duplicate email is signalled by a null return, not an exception, and nothing is
        // inserted or cached.
        if (existingCustomer != null)
        {
            _logger.LogWarning("Duplicate email {Email} rejected during customer creation", customer.Email);
            return null;
        }

        var created = await _repository.CreateAsync(customer);
        // Only the email key is primed here; the id key is filled on the first GetByIdAsync call.
        if (created != null)
        {
            // Cache the newly created customer
            await _cache.SetAsync(CacheKeys.CustomerByEmailKey(created.Email), created, TimeSpan.FromMinutes(30));
        }
        return created;
    }

    public async Task<Customer?> UpdateAsync(string id, CustomerUpdateDto dto)
    {
        // Fetch existing customer
        var existingCustomer = await GetByIdAsync(id);
        // The customer comes from GetByIdAsync, so it may be served from the cache rather than the
        // database.
        if (existingCustomer == null)
        {
            _logger.LogWarning("Customer {CustomerId} not found for update", id);
            return null;
        }

        // Check for email uniqueness if email is being changed
        if (!string.IsNullOrEmpty(dto.Email))
        {
            var customerWithEmail = await _repository.GetByEmailAsync(dto.Email);
            // A match on the customer's own id is allowed, so resubmitting the current email does
            // not raise a conflict.
            if (customerWithEmail != null && customerWithEmail.Id.ToString() != id)
            {
                _logger.LogWarning("Duplicate email {Email} rejected during customer update", dto.Email);
                throw new ConflictException("A customer with this email already exists");
            }
        }

        // The old email is saved before it is overwritten, so its cache key can be evicted
        // afterwards.
        var previousEmail = existingCustomer.Email;

        // Partial update - only update fields that are provided
        if (!string.IsNullOrEmpty(dto.Email))
            existingCustomer.Email = dto.Email;

        // Null or empty values leave the stored field unchanged, so these fields cannot be cleared
        // through this method.
        if (!string.IsNullOrEmpty(dto.FirstName))
            existingCustomer.FirstName = dto.FirstName;

        if (!string.IsNullOrEmpty(dto.LastName))
            existingCustomer.LastName = dto.LastName;

        if (!string.IsNullOrEmpty(dto.Phone))
            existingCustomer.Phone = dto.Phone;

        // Update nested Address object
        if (dto.Address != null)
        {
            // A missing Address is created so that a partial address update has an object to write
            // into.
            if (existingCustomer.Address == null)
                existingCustomer.Address = new Address();

            if (!string.IsNullOrEmpty(dto.Address.Street))
                existingCustomer.Address.Street = dto.Address.Street;

            if (!string.IsNullOrEmpty(dto.Address.City))
                existingCustomer.Address.City = dto.Address.City;

            if (!string.IsNullOrEmpty(dto.Address.State))
                existingCustomer.Address.State = dto.Address.State;

            if (!string.IsNullOrEmpty(dto.Address.Country))
                existingCustomer.Address.Country = dto.Address.Country;

            if (!string.IsNullOrEmpty(dto.Address.PostalCode))
                existingCustomer.Address.PostalCode = dto.Address.PostalCode;

            if (!string.IsNullOrEmpty(dto.Address.Apartment))
                existingCustomer.Address.Apartment = dto.Address.Apartment;
        }

        // Update nested Preferences object
        if (dto.Preferences != null)
        {
            if (existingCustomer.Preferences == null)
                existingCustomer.Preferences = new CustomerPreferences();

            if (!string.IsNullOrEmpty(dto.Preferences.Currency))
                existingCustomer.Preferences.Currency = dto.Preferences.Currency;

            if (!string.IsNullOrEmpty(dto.Preferences.Language))
                existingCustomer.Preferences.Language = dto.Preferences.Language;

            // The option is nullable so that an explicit false can be told apart from an omitted
            // value.
            if (dto.Preferences.NewsletterOptIn.HasValue)
                existingCustomer.Preferences.NewsletterOptIn = dto.Preferences.NewsletterOptIn.Value;
        }

        // Save updated customer
        var updated = await _repository.UpdateAsync(existingCustomer);
        // Cache keys are evicted only after a successful save; on failure the cache is untouched
        // and null is returned.
        if (updated)
        {
            // Invalidate both caches
            await _cache.RemoveAsync(CacheKeys.CustomerByIdKey(existingCustomer.Id.ToString()));
            await _cache.RemoveAsync(CacheKeys.CustomerByEmailKey(existingCustomer.Email));
            // Example: after a change from a@x to b@x, the id key, the b@x key and the a@x key are
            // all removed.
            if (!string.IsNullOrEmpty(previousEmail) && previousEmail != existingCustomer.Email)
                await _cache.RemoveAsync(CacheKeys.CustomerByEmailKey(previousEmail));
        }

        return updated ? existingCustomer : null;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        // The customer is read straight from the repository before deletion, bypassing the cache,
        // to learn which email key to evict.
        var existingCustomer = await _repository.GetByIdAsync(id);
        var result = await _repository.DeleteAsync(id);
        // Both the by-id key and the by-email key are removed, so cached lookups do not return the
        // deleted customer.
        if (result)
        {
            // Invalidate cache
            await _cache.RemoveAsync(CacheKeys.CustomerByIdKey(id));
            if (existingCustomer != null && !string.IsNullOrEmpty(existingCustomer.Email))
                await _cache.RemoveAsync(CacheKeys.CustomerByEmailKey(existingCustomer.Email));
        }
        return result;
    }
}
