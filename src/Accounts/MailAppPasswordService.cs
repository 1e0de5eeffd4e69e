/*
 * Issues, lists, revokes and checks per-contact mail app passwords kept in the contact's auth
 * credentials record. Each change reads the whole credentials document through the repository,
 * edits its AppPasswords list in memory and writes the document back with UpdateAsync. New
 * passwords are random 16-character strings hashed with ASP.NET Core's PasswordHasher; imported
 * hashes are stored as given. Validation resolves the contact by email or username, walks the
 * active entries and picks BCrypt or PasswordHasher checking by the hash's shape. Public methods
 * catch every exception, log it and return a failure value rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Accounts;
using Microsoft.AspNetCore.Identity;
using TorroZo.Common.Infrastructure;
using DbObjectId = MongoDB.Bson.ObjectId;
using BCrypt.Net;

namespace TorroZo.Services.Platform.Accounts;

/// <summary>
/// Stateless beyond its injected collaborators and the hasher, so one instance can serve many
/// calls; every read or write goes through the credentials repository.
/// </summary>
public class MailAppPasswordService : IOEliteService
{
    private readonly PlatformAppConfig _platformAppConfig;
    private readonly AuthCredentialsRepository _authCredentialsRepository;
    private readonly ContactService _contactService;
    /// <summary>
    /// Created with default options in the constructor; the same instance both hashes new passwords
    /// and verifies non-legacy ones.
    /// </summary>
    private readonly PasswordHasher<object> _passwordHasher;

    // Mail-specific constants
    private const int AppPasswordLength = 16;
    /// <summary>
    /// 24 letters and 8 digits give 32 symbols, with the easily confused I, O, 0 and 1 left out;
    /// because 32 divides 2^32 exactly, each symbol is equally likely in GenerateSecureAppPassword.
    /// </summary>
    private const string AllowedChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public MailAppPasswordService(
        PlatformAppConfig platformAppConfig,
        AuthCredentialsRepository authCredentialsRepository,
        ContactService contactService)
    {
        _platformAppConfig = platformAppConfig;
        _authCredentialsRepository = authCredentialsRepository;
        _contactService = contactService;
        _passwordHasher = new PasswordHasher<object>();
    }

    // ============= APP PASSWORD MANAGEMENT =============

    public async Task<MailAppPasswordCreationResult> GenerateAppPasswordAsync(
        DbObjectId contactId,
        string label,
        List<string> protocols,
        string? createdByIp = null,
        DateTime? expiresAt = null)
    {
        // Any exception, including one from the repository or the contact lookup, becomes a
        // generic failure result, so callers must check Success instead of catching.
        try
        {
            // Verify contact exists
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                return new MailAppPasswordCreationResult
                {
                    Success = false,
                    Error = "Contact not found"
                };
            }

            // The password is attached to an existing credentials record; without one nothing is
            // created.
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                return new MailAppPasswordCreationResult
                {
                    Success = false,
                    Error = "Authentication credentials not found"
                };
            }

            // Generate cryptographically secure app password
            var plainPassword = GenerateSecureAppPassword();
            // Only this hash is persisted; the plain text leaves the service solely through the
            // result below and cannot be recovered later.
            var hashedPassword = HashAppPassword(plainPassword);

            // Protocols are upper-cased here so ValidateAppPassword can compare them against an
            // upper-cased request protocol, e.g. "imap" is stored as "IMAP".
            var appPassword = new MailAppPassword
            {
                Id = Guid.NewGuid().ToString(),
                HashedPassword = hashedPassword,
                Label = label,
                AllowedProtocols = protocols.Select(p => p.ToUpper()).ToList(),
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = expiresAt,
                IsActive = true,
                CreatedByIp = createdByIp
            };

            // Convert to universal AppPassword format and add to auth credentials
            var universalAppPassword = new TorroZo.Common.Platform.Security.AppPassword
            {
                Id = appPassword.Id,
                HashedPassword = appPassword.HashedPassword,
                Label = appPassword.Label,
                ServiceType = "mail",
                AllowedOperations = appPassword.AllowedProtocols,
                AllowedScopes = new List<string> { "mail:read", "mail:send" },
                CreatedAt = appPassword.CreatedAt,
                LastUsedAt = appPassword.LastUsedAt,
                ExpiresAt = appPassword.ExpiresAt,
                IsActive = appPassword.IsActive,
                CreatedByIp = appPassword.CreatedByIp,
                LastUsedIp = appPassword.LastUsedIp,
                UsageCount = appPassword.UsageCount
            };

            // A record that never had app passwords gets an empty list before the add. Setting
            // AllowAppPasswordAuth is required, because validation rejects every app password
            // while that flag is false.
            authCredentials.AppPasswords ??= new List<TorroZo.Common.Platform.Security.AppPassword>();
            authCredentials.AppPasswords.Add(universalAppPassword);
            authCredentials.AllowAppPasswordAuth = true;
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            _platformAppConfig.LogInformation($"Generated new app password for contact {contactId}, label: {label}");

            // AllowedProtocols here echoes the caller's list as given, not the upper-cased stored
            // copy.
            return new MailAppPasswordCreationResult
            {
                Success = true,
                AppPasswordId = appPassword.Id,
                PlainPassword = plainPassword,
                Label = label,
                AllowedProtocols = protocols,
                CreatedAt = appPassword.CreatedAt,
                ExpiresAt = expiresAt
            };
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error generating app password for contact {contactId}", ex);
            return new MailAppPasswordCreationResult
            {
                Success = false,
                Error = "An error occurred during app password generation"
            };
        }
    }

    /// <summary>
    /// Import legacy app password hash directly without re-hashing
    /// </summary>
    public async Task<bool> ImportLegacyAppPasswordAsync(
        DbObjectId contactId,
        string existingPasswordHash,
        string label,
        List<string> protocols,
        DateTime? createdAt = default)
    {
        // Returns only true or false; failures are distinguished solely in the log.
        try
        {
            // The contact itself is not looked up here, unlike GenerateAppPasswordAsync; only the
            // credentials record must exist.
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                _platformAppConfig.LogWarning($"No auth credentials found for contact {contactId} during legacy import");
                return false;
            }

            // The hash is kept verbatim so the user's old password keeps working;
            // ValidateAppPassword later routes it through the legacy check when IsLegacyHash
            // matches. No expiry is set, and a null createdAt (the default) becomes the current
            // time.
            var appPassword = new MailAppPassword
            {
                Id = Guid.NewGuid().ToString(),
                HashedPassword = existingPasswordHash, // Direct import without re-hashing
                Label = label,
                AllowedProtocols = protocols.Select(p => p.ToUpper()).ToList(),
                CreatedAt = createdAt ?? DateTime.UtcNow,
                IsActive = true
            };

            // Convert to universal AppPassword format and add to auth credentials
            var universalAppPassword = new TorroZo.Common.Platform.Security.AppPassword
            {
                Id = appPassword.Id,
                HashedPassword = appPassword.HashedPassword,
                Label = appPassword.Label,
                ServiceType = "mail",
                AllowedOperations = appPassword.AllowedProtocols,
                AllowedScopes = new List<string> { "mail:read", "mail:send" },
                CreatedAt = appPassword.CreatedAt,
                LastUsedAt = appPassword.LastUsedAt,
                ExpiresAt = appPassword.ExpiresAt,
                IsActive = appPassword.IsActive,
                CreatedByIp = appPassword.CreatedByIp,
                LastUsedIp = appPassword.LastUsedIp,
                UsageCount = appPassword.UsageCount
            };

            // Same append-and-enable step as generation, so an imported password is usable
            // immediately.
            authCredentials.AppPasswords ??= new List<TorroZo.Common.Platform.Security.AppPassword>();
            authCredentials.AppPasswords.Add(universalAppPassword);
            authCredentials.AllowAppPasswordAuth = true;
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            _platformAppConfig.LogInformation($"Imported legacy app password for contact {contactId}, label: {label}");
            return true;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error importing legacy app password for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// A missing record, a missing list and an error all yield an empty list, so callers cannot
    /// tell them apart.
    /// </summary>
    public async Task<List<MailAppPasswordInfo>> GetAppPasswordsAsync(DbObjectId contactId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.AppPasswords == null)
            {
                return new List<MailAppPasswordInfo>();
            }

            // Revoked entries and non-mail service types are dropped, but expired ones stay in the
            // list with IsExpired set; newest first.
            return authCredentials.AppPasswords
                .Where(p => p.IsActive && p.ServiceType == "mail")
                .Select(p => new MailAppPasswordInfo
                {
                    Id = p.Id,
                    Label = p.Label,
                    AllowedProtocols = p.AllowedOperations,
                    CreatedAt = p.CreatedAt,
                    LastUsedAt = p.LastUsedAt,
                    ExpiresAt = p.ExpiresAt,
                    UsageCount = p.UsageCount,
                    IsExpired = p.ExpiresAt.HasValue && p.ExpiresAt < DateTime.UtcNow
                })
                .OrderByDescending(p => p.CreatedAt)
                .ToList();
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error getting app passwords for contact {contactId}", ex);
            return new List<MailAppPasswordInfo>();
        }
    }

    /// <summary>
    /// Revocation is a soft delete: the entry stays in the list with IsActive false, which hides it
    /// from listing and validation. The match is by id alone, so an already revoked id still
    /// returns true.
    /// </summary>
    public async Task<bool> RevokeAppPasswordAsync(DbObjectId contactId, string appPasswordId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.AppPasswords == null)
            {
                return false;
            }

            // Any service type matches here, not just "mail".
            var appPassword = authCredentials.AppPasswords.FirstOrDefault(p => p.Id == appPasswordId);
            if (appPassword == null)
            {
                return false;
            }

            appPassword.IsActive = false;
            await _authCredentialsRepository.UpdateAsync(authCredentials);
            _platformAppConfig.LogInformation($"Revoked app password {appPasswordId} for contact {contactId}");
            return true;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error revoking app password {appPasswordId} for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Records one successful use: timestamp, caller IP (null clears it) and an incremented
    /// counter, then saves the whole record. Inactive ids return false.
    /// </summary>
    public async Task<bool> UpdateAppPasswordLastUsedAsync(DbObjectId contactId, string appPasswordId, string? ipAddress = null)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.AppPasswords == null)
            {
                return false;
            }

            var appPassword = authCredentials.AppPasswords.FirstOrDefault(p => p.Id == appPasswordId && p.IsActive);
            if (appPassword == null)
            {
                return false;
            }

            appPassword.LastUsedAt = DateTime.UtcNow;
            appPassword.LastUsedIp = ipAddress;
            appPassword.UsageCount++;

            await _authCredentialsRepository.UpdateAsync(authCredentials);
            return true;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error updating last used for app password {appPasswordId}", ex);
            return false;
        }
    }

    // ============= AUTHENTICATION SUPPORT =============

    public async Task<MailAppPasswordValidationResult> ValidateAppPasswordAsync(
        string email,
        string password,
        string protocol,
        string? ipAddress = null)
    {
        try
        {
            // The email argument may be a username, since lookup accepts either.
            var contact = await _contactService.GetContactByEmailOrUsernameAsync(email);
            if (contact == null)
            {
                return new MailAppPasswordValidationResult
                {
                    IsValid = false,
                    Error = "User not found"
                };
            }

            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contact.Id);
            // Three separate cases fall into this one error: no record, an empty list, or
            // app-password auth disabled on the record.
            if (authCredentials?.AppPasswords == null || !authCredentials.AppPasswords.Any() ||
                !authCredentials.AllowAppPasswordAuth)
            {
                return new MailAppPasswordValidationResult
                {
                    IsValid = false,
                    Error = "No app passwords configured"
                };
            }

            // Entries are tried in stored order and the first whose hash matches wins; there is no
            // early stop on a wrong password, so every active candidate is checked.
            foreach (var appPassword in authCredentials.AppPasswords.Where(p => p.IsActive))
            {
                // Check if expired
                if (appPassword.ExpiresAt.HasValue && appPassword.ExpiresAt < DateTime.UtcNow)
                {
                    // An entry expires once its ExpiresAt is in the past; null means it never
                    // expires.
                    continue;
                }

                // Check if protocol is allowed
                if (!appPassword.AllowedOperations.Contains(protocol.ToUpper()))
                {
                    // The request protocol is upper-cased to match stored values, so "smtp" passes
                    // an entry stored with "SMTP".
                    continue;
                }

                // Verify password hash - support both legacy BCrypt and PasswordHasher formats
                var passwordValid = IsLegacyHash(appPassword.HashedPassword)
                    ? VerifyLegacyPassword(password, appPassword.HashedPassword)
                    : VerifyAppPassword(password, appPassword.HashedPassword);

                // A matching password for a protocol the entry does not allow never reaches this
                // point and ends as "Invalid app password".
                if (passwordValid)
                {
                    // Update last used
                    await UpdateAppPasswordLastUsedAsync(contact.Id, appPassword.Id, ipAddress);

                    _platformAppConfig.LogInformation($"App password authentication successful for {email}, protocol: {protocol}");

                    return new MailAppPasswordValidationResult
                    {
                        IsValid = true,
                        ContactId = contact.Id,
                        Contact = contact,
                        AppPasswordId = appPassword.Id,
                        Label = appPassword.Label
                    };
                }
            }
            // Reached when no active, unexpired, protocol-permitted entry matched the password.
            _platformAppConfig.LogWarning($"App password authentication failed for {email}, protocol: {protocol}");
            return new MailAppPasswordValidationResult
            {
                IsValid = false,
                Error = "Invalid app password"
            };
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error validating app password for {email}", ex);
            return new MailAppPasswordValidationResult
            {
                IsValid = false,
                Error = "Authentication system error"
            };
        }
    }

    // ============= ENCRYPTION METHODS =============

    private string GenerateSecureAppPassword()
    {
        // Builds AppPasswordLength characters, one per 4 random bytes.
        var sb = new System.Text.StringBuilder();

        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            var uintBuffer = new byte[sizeof(uint)];

            for (int i = 0; i < AppPasswordLength; i++)
            {
                rng.GetBytes(uintBuffer);
                // A full 32-bit value modulo 32 keeps its low 5 bits; e.g. 4294967295 % 32 = 31
                // picks the last symbol.
                var rand = BitConverter.ToUInt32(uintBuffer, 0);
                var index = rand % AllowedChars.Length;
                sb.Append(AllowedChars[(int)index]);
            }

            return sb.ToString();
        }
    }

    private string HashAppPassword(string password)
    {
        // PasswordHasher's default implementation does not use the user argument, so a fresh
        // object stands in for it.
        return _passwordHasher.HashPassword(new object(), password);
    }

    private bool VerifyAppPassword(string password, string hash)
    {
        try
        {
            var result = _passwordHasher.VerifyHashedPassword(new object(), hash, password);
            // SuccessRehashNeeded still counts as a valid password; the stored hash is not
            // upgraded here.
            return result == PasswordVerificationResult.Success || 
                   result == PasswordVerificationResult.SuccessRehashNeeded;
        }
        catch
        {
            // A hash PasswordHasher cannot parse makes the check fail instead of raising an
            // exception.
            return false;
        }
    }

    private bool IsLegacyHash(string hash)
    {
        // BCrypt prefixes, a scrypt prefix, or any 60-character string are treated as legacy; a
        // 60-character value without a BCrypt prefix then falls through to PasswordHasher in
        // VerifyLegacyPassword.
        return hash.StartsWith("$2a$") || hash.StartsWith("$2b$") || hash.StartsWith("$2y$") || 
               hash.StartsWith("$scrypt$") || hash.Length == 60; // Legacy BCrypt hashes
    }

    /// <summary>
    /// Only hashes with a BCrypt prefix are checked by BCrypt.Net; everything else, scrypt-prefixed
    /// ones included, is handed to VerifyAppPassword.
    /// </summary>
    private bool VerifyLegacyPassword(string password, string hash)
    {
        try
        {
            // Support legacy BCrypt and scrypt hashes from migrated data
            if (hash.StartsWith("$2a$") || hash.StartsWith("$2b$") || hash.StartsWith("$2y$"))
            {
                return BCrypt.Net.BCrypt.Verify(password, hash, false, HashType.SHA384);
            }
            // For scrypt or other formats, assume PasswordHasher can handle it
            return VerifyAppPassword(password, hash);
        }
        catch
        {
            // Errors from either verifier count as a mismatch, so the caller moves on to the next
            // entry.
            return false;
        }
    }
}

// ============= DTOS FOR APP PASSWORD OPERATIONS =============

public class MailAppPasswordCreationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? AppPasswordId { get; set; }
    /// <summary>
    /// Filled only on success; it is the sole copy of the plain text ever returned.
    /// </summary>
    public string? PlainPassword { get; set; }
    public string? Label { get; set; }
    public List<string>? AllowedProtocols { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Listing view of an app password without any hash, built by GetAppPasswordsAsync.
/// </summary>
public class MailAppPasswordInfo
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public List<string> AllowedProtocols { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int UsageCount { get; set; }
    /// <summary>
    /// Computed at listing time against the current UTC clock, not stored.
    /// </summary>
    public bool IsExpired { get; set; }
}

/// <summary>
/// Outcome of ValidateAppPasswordAsync; the contact fields and AppPasswordId are set only when
/// IsValid is true.
/// </summary>
public class MailAppPasswordValidationResult
{
    public bool IsValid { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Left at ObjectId's default value when validation fails.
    /// </summary>
    public DbObjectId ContactId { get; set; }
    public Contact? Contact { get; set; }
    public string? AppPasswordId { get; set; }
    public string? Label { get; set; }
}
