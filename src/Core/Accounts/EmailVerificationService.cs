/*
 * Handles email verification for contacts. It creates a random token, stores only its SHA-256 hash
 * with a 24 hour expiry on the contact's auth credentials, emails the raw token through
 * EmailNotificationService, and marks the address confirmed when a matching token comes back.
 * Sends are serialized by a process-wide semaphore and throttled by two cache entries per address:
 * an hourly list capped at three and a last-sent time giving a five-minute resend cooldown. These
 * limits add to the notification service's own. Status queries read the same credential fields.
 * The phone methods only log and return false.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Platform.Core.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Core.Accounts;

namespace TorroZo.Services.Platform.Core.Accounts;

public class EmailVerificationService : IOEliteService
{
    private readonly AuthCredentialsRepository _authCredentialsRepository;
    private readonly ContactService _contactService;
    private readonly EmailNotificationService _emailNotificationService;
    private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _cache;
    private readonly PlatformAppConfig _platformAppConfig;
    /// <summary>
    /// One permit, static, so in the whole process only one verification send at a time runs the
    /// rate check, token write and email. This keeps the three-per-hour count consistent under
    /// concurrent requests.
    /// </summary>
    private static readonly SemaphoreSlim _verificationSendLock = new(1, 1);

    public EmailVerificationService(
        AuthCredentialsRepository authCredentialsRepository,
        ContactService contactService,
        EmailNotificationService emailNotificationService,
        Microsoft.Extensions.Caching.Memory.IMemoryCache cache,
        PlatformAppConfig platformAppConfig)
    {
        _authCredentialsRepository = authCredentialsRepository;
        _contactService = contactService;
        _emailNotificationService = emailNotificationService;
        _cache = cache;
        _platformAppConfig = platformAppConfig;
    }

    #region Email Verification

    /// <summary>
    /// Steps run in order: load the contact, return true if already confirmed, then under the
    /// semaphore check the rate limit, create credentials if needed, store a new token hash and
    /// send. The hash is saved before the email goes out, so a failed send still replaces any
    /// earlier token.
    /// </summary>
    public async Task<bool> SendEmailVerificationAsync(TorroZo.DbObjectId contactId, string verificationBaseUrl)
    {
        // Lets finally release only a permit that was actually taken; an exception from the
        // lookups before WaitAsync must not release the semaphore.
        var verificationLockTaken = false;
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                _platformAppConfig.LogError($"Contact not found for verification: {contactId}");
                return false;
            }

            // Check if email is already verified
            var existingCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // Null credentials fall through here; the record is created further down.
            if (existingCredentials?.EmailConfirmed == true)
            {
                _platformAppConfig.LogInformation($"Email already verified for contact {contactId}");
                return true;
            }

            await _verificationSendLock.WaitAsync();
            verificationLockTaken = true;

            // Rate limiting check
            if (!await CanSendVerificationEmailAsync(contact.PrimaryEmail))
            {
                _platformAppConfig.LogWarning($"Email verification rate limited for {contact.PrimaryEmail}");
                return false;
            }

            // Create auth credentials if they don't exist
            if (existingCredentials == null)
            {
                existingCredentials = new AuthCredentials
                {
                    ContactId = contactId,
                    EmailConfirmed = false,
                    LockoutEnabled = true
                };
                // The later update uses the object CreateAsync returns.
                existingCredentials = await _authCredentialsRepository.CreateAsync(existingCredentials);
            }

            // Generate verification token
            var verificationToken = GenerateSecureToken();
            // The raw token goes only into the email; the credentials store its Base64 SHA-256
            // hash, which VerifyEmailAsync recomputes from the presented token. The 24 hours
            // matches the text in the notification template.
            var tokenExpiration = DateTime.UtcNow.AddHours(24); // 24 hour expiration

            // Update auth credentials with verification token
            existingCredentials.EmailVerificationToken = HashToken(verificationToken);
            existingCredentials.EmailVerificationExpiresUtc = tokenExpiration;
            // Overwrites any previous hash, so only the newest emailed link can verify.
            await _authCredentialsRepository.UpdateAsync(existingCredentials);

            // Send verification email
            var verificationUrl = $"{verificationBaseUrl.TrimEnd('/')}/verify-email";
            // TrimEnd keeps a single slash, so a base URL ending in "/" still gives
            // ".../verify-email".
            var emailSent = await _emailNotificationService.SendEmailVerificationAsync(
                contact, verificationToken, verificationUrl);

            // Only successful sends count toward this service's limits.
            if (emailSent)
            {
                // Record rate limiting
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
        finally
        {
            if (verificationLockTaken)
            {
                _verificationSendLock.Release();
            }
        }
    }

    /// <summary>
    /// Checks run in order: unknown token, expired, already confirmed, then confirm. Confirming
    /// clears the token, so reusing the same link finds no record and gets "Invalid verification
    /// token", not AlreadyVerified.
    /// </summary>
    public async Task<EmailVerificationResult> VerifyEmailAsync(string verificationToken)
    {
        try
        {
            var hashedToken = HashToken(verificationToken);

            // Find credentials by verification token
            var credentials = await FindByVerificationTokenAsync(hashedToken);
            if (credentials == null)
            {
                _platformAppConfig.LogWarning("Invalid email verification token used");
                return new EmailVerificationResult
                {
                    Success = false,
                    Error = "Invalid verification token"
                };
            }

            // Check expiration
            if (credentials.EmailVerificationExpiresUtc < DateTime.UtcNow)
            {
                _platformAppConfig.LogWarning($"Expired email verification token used for contact {credentials.ContactId}");
                return new EmailVerificationResult
                {
                    Success = false,
                    Error = "Verification token has expired"
                };
            }

            // Check if already verified
            if (credentials.EmailConfirmed)
            {
                _platformAppConfig.LogInformation($"Email already verified for contact {credentials.ContactId}");
                return new EmailVerificationResult
                {
                    Success = true,
                    AlreadyVerified = true
                };
            }

            // Mark email as verified
            credentials.EmailConfirmed = true;
            // Clearing both fields makes the link unusable and ends the pending state reported by
            // GetEmailVerificationStatusAsync.
            credentials.EmailVerificationToken = null;
            credentials.EmailVerificationExpiresUtc = null;
            await _authCredentialsRepository.UpdateAsync(credentials);

            // Loaded only for the log line; a missing contact just logs an empty address and does
            // not change the result.
            var contact = await _contactService.GetContactAsync(credentials.ContactId);
            _platformAppConfig.LogInformation($"Email verified successfully for contact {credentials.ContactId} ({contact?.PrimaryEmail})");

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
    /// Adds the five-minute cooldown on top of the checks inside SendEmailVerificationAsync. The
    /// cooldown entry is written only after a successful send.
    /// </summary>
    public async Task<bool> ResendEmailVerificationAsync(TorroZo.DbObjectId contactId, string verificationBaseUrl)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                return false;
            }

            // Check if already verified
            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials?.EmailConfirmed == true)
            {
                // True here means nothing needed sending, not that an email was sent.
                return true; // Already verified
            }

            // Check rate limiting for resends
            if (!await CanResendVerificationEmailAsync(contact.PrimaryEmail))
            {
                _platformAppConfig.LogWarning($"Email verification resend rate limited for {contact.PrimaryEmail}");
                return false;
            }

            // Send new verification email
            return await SendEmailVerificationAsync(contactId, verificationBaseUrl);
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error resending email verification for contact {contactId}", ex);
            return false;
        }
    }

    public async Task<bool> IsEmailVerifiedAsync(TorroZo.DbObjectId contactId)
    {
        try
        {
            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // Also false when no credentials exist or the lookup throws, so callers cannot tell an
            // error from an unverified address.
            return credentials?.EmailConfirmed == true;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error checking email verification status for contact {contactId}", ex);
            return false;
        }
    }

    public async Task<EmailVerificationStatus> GetEmailVerificationStatusAsync(TorroZo.DbObjectId contactId)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                return new EmailVerificationStatus { ContactFound = false };
            }

            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials == null)
            {
                return new EmailVerificationStatus
                {
                    ContactFound = true,
                    Email = contact.PrimaryEmail,
                    IsVerified = false,
                    VerificationPending = false
                };
            }

            // Pending needs a non-empty stored hash and a future expiry. After verification both
            // are null, so it is false. An expired token also gives false, while TokenExpiresUtc
            // still shows the past time.
            var isVerificationPending = !string.IsNullOrEmpty(credentials.EmailVerificationToken) && 
                                      credentials.EmailVerificationExpiresUtc > DateTime.UtcNow;

            return new EmailVerificationStatus
            {
                ContactFound = true,
                Email = contact.PrimaryEmail,
                IsVerified = credentials.EmailConfirmed,
                VerificationPending = isVerificationPending,
                TokenExpiresUtc = credentials.EmailVerificationExpiresUtc
            };
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error getting email verification status for contact {contactId}", ex);
            // An error is reported the same way as a missing contact.
            return new EmailVerificationStatus { ContactFound = false };
        }
    }

    #endregion

    #region Phone Verification

    /// <summary>
    /// Logs the request and always returns false; no code is generated or sent.
    /// </summary>
    public async Task<bool> SendPhoneVerificationAsync(TorroZo.DbObjectId contactId, string phoneNumber)
    {
        _platformAppConfig.LogInformation($"Phone verification requested for contact {contactId}, phone: {phoneNumber}");
        return await Task.FromResult(false);
    }

    /// <summary>
    /// Always returns false whatever code is passed.
    /// </summary>
    public async Task<bool> VerifyPhoneAsync(TorroZo.DbObjectId contactId, string verificationCode)
    {
        _platformAppConfig.LogInformation($"Phone verification attempted for contact {contactId}");
        return await Task.FromResult(false);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming leaves 43, and
    /// swapping '+' and '/' for '-' and '_' lets the token sit in a query string without
    /// URL-encoding.
    /// </summary>
    private string GenerateSecureToken()
    {
        using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        var bytes = new byte[32];
        rng.GetBytes(bytes);
        // URL-safe base64 encoding
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Deterministic, so VerifyEmailAsync can find the record by equality on the hash. The standard
    /// Base64 output is only stored, never put in a URL.
    /// </summary>
    private string HashToken(string token)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token));
        return Convert.ToBase64String(bytes);
    }

    private async Task<AuthCredentials?> FindByVerificationTokenAsync(string hashedToken)
    {
        return await _authCredentialsRepository.GetByEmailVerificationTokenAsync(hashedToken);
    }

    /// <summary>
    /// Three sends within the last hour refuse the fourth. As in the notification service,
    /// RemoveAll prunes the cached list in place.
    /// </summary>
    private async Task<bool> CanSendVerificationEmailAsync(string email)
    {
        var key = $"email_verification_attempts_{email.ToLowerInvariant()}";
        
        if (_cache.TryGetValue<List<DateTime>>(key, out var attempts))
        {
            var cutoff = DateTime.UtcNow.AddHours(-1);
            attempts!.RemoveAll(time => time < cutoff);
            
            if (attempts.Count >= 3) // Max 3 verification emails per hour
            {
                return false;
            }
        }
        
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Sent at 10:00, a resend at 10:04 is refused and one at 10:05 passes. The cache entry lasts
    /// 30 minutes, but only the five-minute window is checked.
    /// </summary>
    private async Task<bool> CanResendVerificationEmailAsync(string email)
    {
        var key = $"email_verification_last_sent_{email.ToLowerInvariant()}";
        
        if (_cache.TryGetValue<DateTime>(key, out var lastSent))
        {
            var timeSinceLastSent = DateTime.UtcNow - lastSent;
            if (timeSinceLastSent.TotalMinutes < 5) // 5 minute cooldown on resends
            {
                return false;
            }
        }
        
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Keys are lowercased the same way as in the two checks so that they match. Each call resets
    /// the hourly list's one-hour expiry from now.
    /// </summary>
    private async Task RecordVerificationEmailSentAsync(string email)
    {
        var hourlyKey = $"email_verification_attempts_{email.ToLowerInvariant()}";
        var resendKey = $"email_verification_last_sent_{email.ToLowerInvariant()}";
        var now = DateTime.UtcNow;
        
        // Track hourly attempts
        if (!_cache.TryGetValue<List<DateTime>>(hourlyKey, out var attempts))
        {
            attempts = new List<DateTime>();
        }
        attempts!.Add(now);
        _cache.Set(hourlyKey, attempts, TimeSpan.FromHours(1));
        
        // Track resend cooldown
        _cache.Set(resendKey, now, TimeSpan.FromMinutes(30));
        
        await Task.CompletedTask;
    }

    #endregion
}
