/*
 * Confirms contact email addresses: it issues a random token, stores only its SHA-256 hash and a
 * 24-hour expiry on the contact's AuthCredentials record, emails the raw token through
 * EmailNotificationService, and confirms the address when the same token comes back. Sending is
 * throttled in the memory cache to three verification emails per address per rolling hour and one
 * resend per five minutes, on top of EmailNotificationService's own limits. Each new send
 * overwrites the stored hash, so only the latest link can verify. Public methods catch exceptions
 * and report failure through their return values.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TorroZo.Services.Platform.Accounts;

/// <summary>
/// Its cache keys use the email_verification_ prefixes, separate from the email_rate_limit_ keys of
/// EmailNotificationService, so the two sets of limits are counted independently.
/// </summary>
public class EmailVerificationService : IOEliteService
{
    private readonly AuthCredentialsRepository _authCredentialsRepository;
    private readonly ContactService _contactService;
    private readonly EmailNotificationService _emailNotificationService;
    private readonly IMemoryCache _cache;
    private readonly PlatformAppConfig _platformAppConfig;
    /// <summary>
    /// Static, so all instances serialise changes to the attempts lists; the last-sent timestamps
    /// are single values and are written without it.
    /// </summary>
    private static readonly object _attemptsLock = new();

    public EmailVerificationService(AuthCredentialsRepository authCredentialsRepository, ContactService contactService, EmailNotificationService emailNotificationService,
        IMemoryCache cache, PlatformAppConfig platformAppConfig)
    {
        _authCredentialsRepository = authCredentialsRepository;
        _contactService = contactService;
        _emailNotificationService = emailNotificationService;
        _cache = cache;
        _platformAppConfig = platformAppConfig;
    }

    /// <summary>
    /// Send email verification to contact
    /// </summary>
    public async Task<bool> SendEmailVerificationAsync(DbObjectId contactId, string verificationBaseUrl)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                _platformAppConfig.LogError($"Contact not found for verification: {contactId}");
                return false;
            }

            // Check if email is already verified
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // Already-confirmed addresses report true without sending, so a true result does not
            // by itself mean an email went out.
            if (authCredentials?.EmailConfirmed == true)
            {
                _platformAppConfig.LogInformation($"Email already verified for contact {contactId}");
                return true;
            }

            // Rate limiting check
            if (!await CanSendVerificationEmailAsync(contact.PrimaryEmail))
            {
                // Checked before any credentials record is created, so a throttled request leaves
                // stored data unchanged.
                _platformAppConfig.LogWarning($"Email verification rate limited for {contact.PrimaryEmail}");
                return false;
            }

            // Create or get auth credentials
            if (authCredentials == null)
            {
                // The first send for a contact creates its credentials record, unconfirmed and
                // with LockoutEnabled set.
                authCredentials = new AuthCredentials
                {
                    ContactId = contactId,
                    EmailConfirmed = false,
                    LockoutEnabled = true
                };
                // The instance returned by the repository replaces the local one and is the one
                // updated below.
                authCredentials = await _authCredentialsRepository.CreateAsync(authCredentials);
            }

            // Generate secure verification token
            var verificationToken = GenerateSecureToken();
            var expiresAt = DateTime.UtcNow.AddHours(24); // 24 hour expiration

            // Only the hash is persisted; the raw token exists only in this call and in the email.
            // Any previous hash is overwritten, so earlier links stop matching.
            authCredentials.EmailVerificationToken = HashToken(verificationToken);
            authCredentials.EmailVerificationExpiresUtc = expiresAt;

            // Saved before sending, so if the email then fails the new hash is already stored and
            // any older link no longer works.
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            // Send email
            var fullVerificationUrl = verificationBaseUrl.TrimEnd('/') + "/verify-email";
            // The URL is the base with trailing slashes removed plus /verify-email, so a base
            // ending in '/' does not produce a double slash.
            var emailSent = await _emailNotificationService.SendEmailVerificationAsync(
                contact, verificationToken, fullVerificationUrl);

            // Only successful sends count toward this class's limits; a send refused inside
            // EmailNotificationService is not recorded here.
            if (emailSent)
            {
                await RecordVerificationEmailSentAsync(contact.PrimaryEmail);
                _platformAppConfig.LogInformation($"Email verification sent to {contact.PrimaryEmail}");
            }

            return emailSent;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error sending email verification for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Verify email using verification token
    /// </summary>
    public async Task<EmailVerificationResult> VerifyEmailAsync(string verificationToken)
    {
        try
        {
            // Hashed the same way as at issue time, so the lookup matches on the stored hash.
            var hashedToken = HashToken(verificationToken);

            // Find user by verification token using repository method
            var authCredentials = await FindByVerificationTokenAsync(hashedToken);

            // Also the result when a link is used a second time, because a successful verification
            // clears the stored hash.
            if (authCredentials == null)
            {
                _platformAppConfig.LogWarning($"Invalid email verification token used");
                return new EmailVerificationResult
                {
                    Success = false,
                    Error = "Invalid verification token"
                };
            }

            // Check if token has expired
            if (authCredentials.EmailVerificationExpiresUtc < DateTime.UtcNow)
            {
                // A null expiry never counts as expired, since a lifted comparison with null is
                // false. Expiry is checked before the already-verified case.
                _platformAppConfig.LogWarning($"Expired email verification token used for contact {authCredentials.ContactId}");
                return new EmailVerificationResult
                {
                    Success = false,
                    Error = "Verification token has expired"
                };
            }

            // Check if email is already verified
            if (authCredentials.EmailConfirmed)
            {
                _platformAppConfig.LogInformation($"Email already verified for contact {authCredentials.ContactId}");
                return new EmailVerificationResult
                {
                    Success = true,
                    AlreadyVerified = true
                };
            }

            // Mark email as verified
            authCredentials.EmailConfirmed = true;
            // Clearing the token and expiry makes the link single-use.
            authCredentials.EmailVerificationToken = null;
            authCredentials.EmailVerificationExpiresUtc = null;

            await _authCredentialsRepository.UpdateAsync(authCredentials);

            // The contact lookup only feeds the log line; a missing contact logs a blank address
            // but still reports success.
            var contact = await _contactService.GetContactAsync(authCredentials.ContactId);
            _platformAppConfig.LogInformation($"Email verified successfully for contact {authCredentials.ContactId} ({contact?.PrimaryEmail})");

            return new EmailVerificationResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError("Error verifying email", ex);
            return new EmailVerificationResult
            {
                Success = false,
                Error = "An error occurred during verification"
            };
        }
    }

    /// <summary>
    /// Resend email verification
    /// </summary>
    public async Task<bool> ResendEmailVerificationAsync(DbObjectId contactId, string verificationBaseUrl)
    {
        try
        {
            // Unknown contacts return false without logging, unlike SendEmailVerificationAsync.
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                return false;
            }

            // Check if already verified
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.EmailConfirmed == true)
            {
                return true; // Already verified
            }

            // Check rate limiting (stricter for resends)
            if (!await CanResendVerificationEmailAsync(contact.PrimaryEmail))
            {
                // The five-minute resend throttle is checked here; SendEmailVerificationAsync then
                // applies the three-per-hour limit as well, so a resend must pass both.
                _platformAppConfig.LogWarning($"Email verification resend rate limited for {contact.PrimaryEmail}");
                return false;
            }

            // The send path re-reads the contact and credentials and repeats its own checks.
            return await SendEmailVerificationAsync(contactId, verificationBaseUrl);
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error resending email verification for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Check if contact's email is verified
    /// </summary>
    public async Task<bool> IsEmailVerifiedAsync(DbObjectId contactId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // A missing record, an unconfirmed address and a lookup error all give false.
            return authCredentials?.EmailConfirmed == true;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error checking email verification status for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Get email verification status
    /// </summary>
    public async Task<EmailVerificationStatus> GetEmailVerificationStatusAsync(DbObjectId contactId)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                return new EmailVerificationStatus
                {
                    ContactFound = false
                };
            }

            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                return new EmailVerificationStatus
                {
                    ContactFound = true,
                    Email = contact.PrimaryEmail,
                    IsVerified = false,
                    VerificationPending = false
                };
            }

            // Pending means a hash is stored and its expiry is still ahead; a confirmed address
            // has both cleared, so it is never pending.
            var hasPendingVerification = !string.IsNullOrEmpty(authCredentials.EmailVerificationToken) &&
                                        authCredentials.EmailVerificationExpiresUtc > DateTime.UtcNow;

            return new EmailVerificationStatus
            {
                ContactFound = true,
                Email = contact.PrimaryEmail,
                IsVerified = authCredentials.EmailConfirmed,
                VerificationPending = hasPendingVerification,
                TokenExpiresUtc = authCredentials.EmailVerificationExpiresUtc
            };
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error getting email verification status for contact {contactId}", ex);
            return new EmailVerificationStatus
            {
                ContactFound = false
            };
        }
    }

    /// <summary>
    /// Send phone verification (not supported yet, always returns false)
    /// </summary>
    public async Task<bool> SendPhoneVerificationAsync(DbObjectId contactId, string phoneNumber)
    {
        _platformAppConfig.LogInformation($"Phone verification requested for contact {contactId}, phone: {phoneNumber}");
        return await Task.FromResult<bool>(false);
    }

    /// <summary>
    /// Verify phone (not supported yet, always returns false)
    /// </summary>
    public async Task<bool> VerifyPhoneAsync(DbObjectId contactId, string verificationCode)
    {
        _platformAppConfig.LogInformation($"Phone verification attempted for contact {contactId}");
        return await Task.FromResult<bool>(false);
    }

    #region Helper Methods

    /// <summary>
    /// 32 bytes from the cryptographic random generator, giving 256 bits of randomness.
    /// </summary>
    private string GenerateSecureToken()
    {
        using var rng = RandomNumberGenerator.Create();
        var tokenBytes = new byte[32];
        rng.GetBytes(tokenBytes);
        // 32 bytes encode to 44 base64 characters ending in one '='; trimming it and swapping +
        // and / for - and _ gives a 43-character URL-safe string that needs no escaping in the
        // query string.
        return Convert.ToBase64String(tokenBytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// SHA-256 is deterministic, which lets VerifyEmailAsync find the record by hashing the
    /// incoming token again.
    /// </summary>
    private string HashToken(string token)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(token));
        // The stored form is standard base64 with padding, 44 characters for the 32-byte digest.
        return Convert.ToBase64String(hashBytes);
    }

    private async Task<AuthCredentials?> FindByVerificationTokenAsync(string hashedToken)
    {
        return await _authCredentialsRepository.GetByEmailVerificationTokenAsync(hashedToken);
    }

    /// <summary>
    /// Counts the send times written by RecordVerificationEmailSentAsync for the lower-cased
    /// address.
    /// </summary>
    private async Task<bool> CanSendVerificationEmailAsync(string email)
    {
        // Rate limiting: max 3 verification emails per hour per email address
        var cacheKey = $"email_verification_attempts_{email.ToLowerInvariant()}";

        if (_cache.TryGetValue(cacheKey, out List<DateTime>? attempts))
        {
            var cutoff = DateTime.UtcNow.AddHours(-1);
            lock (_attemptsLock)
            {
                attempts!.RemoveAll(a => a < cutoff);
                // Example: sends at 10:00, 10:20 and 10:40 block a fourth at 10:50; at 11:01 the
                // 10:00 entry is pruned, two remain and sending is allowed again.
                if (attempts.Count >= 3)
                {
                    return false;
                }
            }
        }

        return await Task.FromResult<bool>(true);
    }

    private async Task<bool> CanResendVerificationEmailAsync(string email)
    {
        // Rate limiting: max 1 resend per 5 minutes per email address
        var cacheKey = $"email_verification_last_sent_{email.ToLowerInvariant()}";

        // Holds the last successful send time; no entry (never sent, or more than 30 minutes ago)
        // allows the resend.
        if (_cache.TryGetValue(cacheKey, out DateTime lastSent))
        {
            // For example, a send at 10:00 blocks resends until 10:05.
            if (DateTime.UtcNow - lastSent < TimeSpan.FromMinutes(5))
            {
                return false;
            }
        }

        return await Task.FromResult<bool>(true);
    }

    private async Task RecordVerificationEmailSentAsync(string email)
    {
        // Same normalisation as both checks, so all keys line up.
        var normalizedEmail = email.ToLowerInvariant();
        var now = DateTime.UtcNow;

        // Track verification email attempts
        var attemptsKey = $"email_verification_attempts_{normalizedEmail}";
        lock (_attemptsLock)
        {
            if (!_cache.TryGetValue(attemptsKey, out List<DateTime>? attempts))
            {
                attempts = new List<DateTime>();
            }

            attempts!.Add(now);
            // Expiry restarts one hour after the latest send; stale times inside are removed by
            // the pruning in CanSendVerificationEmailAsync.
            _cache.Set(attemptsKey, attempts, TimeSpan.FromHours(1));
        }

        // Track last send time for resend rate limiting
        var lastSentKey = $"email_verification_last_sent_{normalizedEmail}";
        // Kept 30 minutes, longer than the 5-minute window it serves, so the check still finds it
        // throughout that window.
        _cache.Set(lastSentKey, now, TimeSpan.FromMinutes(30)); // Keep for resend check

        await Task.CompletedTask;
    }

    #endregion
}

#region Result Classes

/// <summary>
/// Success with AlreadyVerified set means nothing was changed; Error is set only on failure.
/// </summary>
public class EmailVerificationResult
{
    public bool Success { get; set; }
    public bool AlreadyVerified { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// When ContactFound is false, the other fields keep their defaults; it is also false after a
/// lookup error, not only for a missing contact.
/// </summary>
public class EmailVerificationStatus
{
    public bool ContactFound { get; set; }
    public string? Email { get; set; }
    public bool IsVerified { get; set; }
    public bool VerificationPending { get; set; }
    public DateTime? TokenExpiresUtc { get; set; }
}

#endregion
