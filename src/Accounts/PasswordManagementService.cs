/*
 * Handles password reset by emailed token, password change for a signed-in contact, and password
 * strength checks. A reset request finds the contact and applies an in-memory limit per email. It
 * then stores a SHA-256 hash of a random token with a 15-minute expiry on the contact's auth
 * credentials and emails the raw token. ResetPasswordAsync later hashes the token it is given to
 * find that record. Reset and change both check the new password with ValidatePasswordStrength,
 * hash it with ASP.NET Core Identity's PasswordHasher and write a new security stamp.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Accounts;
using System.Security.Cryptography;

namespace TorroZo.Services.Platform.Accounts;

public class PasswordManagementService: IOEliteService
{
    private readonly AuthCredentialsRepository _authCredentialsRepository;
    private readonly ContactService _contactService;
    private readonly EmailNotificationService _emailNotificationService;
    private readonly IMemoryCache _cache;
    private readonly PlatformAppConfig _platformAppConfig;
    private readonly PasswordHasher<Contact> _passwordHasher;
    /// <summary>
    /// Static, so every instance of the service shares this one lock. The cached values are mutable
    /// List&lt;DateTime&gt; objects, and the lock stops the pruning in CanRequestPasswordResetAsync
    /// and the Add in RecordPasswordResetRequestAsync from running on the same list at once.
    /// </summary>
    private static readonly object _resetAttemptsLock = new object();

    public PasswordManagementService(
        AuthCredentialsRepository authCredentialsRepository,
        ContactService contactService,
        EmailNotificationService emailNotificationService,
        IMemoryCache cache,
        PlatformAppConfig platformAppConfig)
    {
        _authCredentialsRepository = authCredentialsRepository;
        _contactService = contactService;
        _emailNotificationService = emailNotificationService;
        _cache = cache;
        _platformAppConfig = platformAppConfig;
        _passwordHasher = new PasswordHasher<Contact>();
    }

    /// <summary>
    /// Request a password reset
    /// </summary>
    public async Task<bool> RequestPasswordResetAsync(string emailOrUsername, string resetBaseUrl)
    {
        try
        {
            // Find the contact
            var contact = await _contactService.GetContactByEmailOrUsernameAsync(emailOrUsername);
            if (contact == null)
            {
                // Don't reveal whether email exists or not for security
                _platformAppConfig.LogInformation($"Password reset requested for non-existent email: {emailOrUsername}");
                return true; // Return true to not reveal account existence
            }

            // Check if user can request password reset (rate limiting)
            if (!await CanRequestPasswordResetAsync(contact.PrimaryEmail))
            {
                // A rate-limited request returns true, the same as an unknown account, so the
                // result does not show that the account exists.
                _platformAppConfig.LogWarning($"Password reset rate limited for {contact.PrimaryEmail}");
                return true;
            }

            // Get or create auth credentials
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contact.Id);
            if (authCredentials == null)
            {
                // User doesn't have password credentials yet, create them
                authCredentials = new AuthCredentials
                {
                    ContactId = contact.Id,
                    EmailConfirmed = false,
                    LockoutEnabled = true
                };
                // The instance that CreateAsync returns replaces the local one, so the UpdateAsync
                // below writes the token to the stored record.
                authCredentials = await _authCredentialsRepository.CreateAsync(authCredentials);
            }

            // Generate secure reset token
            var resetToken = GenerateSecureToken();
            // The expiry check in ResetPasswordAsync compares this UTC time with DateTime.UtcNow,
            // so a token sent at 10:00 is refused after 10:15.
            var expiryTime = DateTime.UtcNow.AddMinutes(15); // 15-minute expiry for security

            // Save reset token (hashed)
            authCredentials.PasswordResetToken = HashToken(resetToken);
            authCredentials.PasswordResetExpiresUtc = expiryTime;
            // There is one token field per credentials record, so a new request overwrites the
            // earlier hash and only the most recently emailed token can still be found.
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            // Send reset email
            var resetUrl = resetBaseUrl.TrimEnd('/') + "/reset-password";
            // The raw token goes only into the email, and only its hash is stored. A base URL of
            // "app/" becomes "app/reset-password".
            var emailSent = await _emailNotificationService.SendPasswordResetEmailAsync(contact, resetToken, resetUrl);

            // An attempt counts toward the hourly limit only when the email was sent. A failed
            // send still leaves the new token hash saved but returns false.
            if (emailSent)
            {
                // Record the reset attempt for rate limiting
                await RecordPasswordResetRequestAsync(contact.PrimaryEmail);
                _platformAppConfig.LogInformation($"Password reset email sent to {contact.PrimaryEmail}");
            }

            return emailSent;
        }
        catch (Exception ex)
        {
            // Any exception gives false.
            _platformAppConfig.LogError($"Error requesting password reset for {emailOrUsername}", ex);
            // The token may already be saved when a later step throws, because UpdateAsync runs
            // before the email is sent.
            return false;
        }
    }

    /// <summary>
    /// Reset password using a valid reset token
    /// </summary>
    public async Task<bool> ResetPasswordAsync(string resetToken, string newPassword)
    {
        try
        {
            // Uses the same hashing as the request path, so a match means equal SHA-256 Base64
            // strings. A null token throws inside HashToken and ends in the catch, which returns
            // false.
            var hashedToken = HashToken(resetToken);
            var authCredentials = await FindByResetTokenAsync(hashedToken);

            // Covers tokens that never existed, tokens already used and cleared, and tokens
            // replaced by a later request.
            if (authCredentials == null)
            {
                _platformAppConfig.LogWarning("Invalid password reset token used");
                return false;
            }

            // Check if token has expired
            if (authCredentials.PasswordResetExpiresUtc < DateTime.UtcNow)
            {
                _platformAppConfig.LogWarning($"Expired password reset token used for contact {authCredentials.ContactId}");
                return false;
            }

            // Get the contact for password hashing
            var contact = await _contactService.GetContactAsync(authCredentials.ContactId);
            if (contact == null)
            {
                _platformAppConfig.LogError($"Contact not found for auth credentials {authCredentials.Id}");
                return false;
            }

            // Validate new password strength
            var passwordValidation = ValidatePasswordStrength(newPassword);
            // Returns before the token is cleared, so the same link can be tried again with a
            // stronger password until it expires. The validation messages are not passed back to
            // the caller.
            if (!passwordValidation.IsValid)
            {
                _platformAppConfig.LogWarning($"Weak password attempted during reset for contact {contact.Id}");
                return false;
            }

            // Hash the new password
            authCredentials.PasswordHash = _passwordHasher.HashPassword(contact, newPassword);
            authCredentials.SecurityStamp = Guid.NewGuid().ToString();
            authCredentials.PasswordLastChangedUtc = DateTime.UtcNow;

            // Clear reset token
            authCredentials.PasswordResetToken = null;
            // Clearing both fields makes the token single-use: a second call with the same token
            // finds no record.
            authCredentials.PasswordResetExpiresUtc = null;

            // Reset failed access count in case account was locked
            authCredentials.AccessFailedCount = 0;
            // Only the reset path clears the failure count and lockout. ChangePasswordAsync leaves
            // them as they are and clears RequiresPasswordChange, which this path leaves
            // unchanged.
            authCredentials.LockoutEndUtc = null;

            // One update writes the new hash, stamp, cleared token and lockout fields together.
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            _platformAppConfig.LogInformation($"Password reset completed for contact {contact.Id}");
            return true;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError("Error resetting password", ex);
            return false;
        }
    }

    /// <summary>
    /// Change password for authenticated user
    /// </summary>
    public async Task<PasswordChangeResult> ChangePasswordAsync(
        DbObjectId contactId,
        string currentPassword,
        string newPassword)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                return new PasswordChangeResult { Success = false, Error = "Contact not found" };
            }

            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // A missing record and an empty hash give the same error, so a contact who never set a
            // password can't use this path and must use the reset flow.
            if (authCredentials == null || string.IsNullOrEmpty(authCredentials.PasswordHash))
            {
                return new PasswordChangeResult
                {
                    Success = false,
                    Error = "No password set for this account"
                };
            }

            // Verify current password
            var currentPasswordVerification = _passwordHasher.VerifyHashedPassword(
                contact,
                authCredentials.PasswordHash,
                currentPassword);

            // SuccessRehashNeeded also counts as the correct password. Either way the stored hash
            // is replaced below with a new hash of the new password.
            if (currentPasswordVerification != PasswordVerificationResult.Success &&
                currentPasswordVerification != PasswordVerificationResult.SuccessRehashNeeded)
            {
                _platformAppConfig.LogWarning($"Invalid current password provided for contact {contactId}");
                return new PasswordChangeResult { Success = false, Error = "Current password is incorrect" };
            }

            // Validate new password strength
            var passwordValidation = ValidatePasswordStrength(newPassword);
            if (!passwordValidation.IsValid)
            {
                // Only this branch fills ValidationErrors, with every rule the password failed.
                return new PasswordChangeResult
                {
                    Success = false,
                    Error = "New password does not meet security requirements",
                    ValidationErrors = passwordValidation.Errors
                };
            }

            // Check if new password is different from current
            if (_passwordHasher.VerifyHashedPassword(contact, authCredentials.PasswordHash, newPassword) ==
                PasswordVerificationResult.Success)
            {
                // Only a Success result from checking the new password against the stored hash is
                // treated as an unchanged password.
                return new PasswordChangeResult
                {
                    Success = false,
                    Error = "New password must be different from current password"
                };
            }

            // Update password
            authCredentials.PasswordHash = _passwordHasher.HashPassword(contact, newPassword);
            authCredentials.SecurityStamp = Guid.NewGuid().ToString();
            authCredentials.PasswordLastChangedUtc = DateTime.UtcNow;
            authCredentials.RequiresPasswordChange = false;

            await _authCredentialsRepository.UpdateAsync(authCredentials);

            _platformAppConfig.LogInformation($"Password changed successfully for contact {contactId}");
            return new PasswordChangeResult { Success = true };
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error changing password for contact {contactId}", ex);
            // The caller gets a generic message, and the exception details go only to the log.
            return new PasswordChangeResult { Success = false, Error = "An error occurred while changing password" };
        }
    }

    /// <summary>
    /// Validate password strength according to security policies
    /// </summary>
    public PasswordValidationResult ValidatePasswordStrength(string password)
    {
        var errors = new List<string>();

        if (string.IsNullOrEmpty(password))
        {
            errors.Add("Password is required");
            // Returns early because every later check reads password. Strength keeps its default
            // value here.
            return new PasswordValidationResult { IsValid = false, Errors = errors };
        }

        // Minimum length requirement
        if (password.Length < 8)
        {
            // Both limits are inclusive, so lengths 8 and 128 pass. Checks add to the list instead
            // of stopping, so one call can report several failures.
            errors.Add("Password must be at least 8 characters long");
        }

        // Maximum length to prevent DoS
        if (password.Length > 128)
        {
            errors.Add("Password must be no more than 128 characters long");
        }

        // Must contain at least one lowercase letter
        if (!password.Any(char.IsLower))
        {
            // char.IsLower and char.IsUpper are Unicode-aware, so letters outside ASCII count
            // toward these rules.
            errors.Add("Password must contain at least one lowercase letter");
        }

        // Must contain at least one uppercase letter
        if (!password.Any(char.IsUpper))
        {
            errors.Add("Password must contain at least one uppercase letter");
        }

        // Must contain at least one digit
        if (!password.Any(char.IsDigit))
        {
            errors.Add("Password must contain at least one number");
        }

        // Must contain at least one special character
        const string specialChars = "!@#$%^&*()_+-=[]{}|;:,.<>?";
        // Only the punctuation in this list counts. A space, tilde, backtick, quote, slash or
        // backslash does not meet the rule.
        if (!password.Any(ch => specialChars.Contains(ch)))
        {
            errors.Add("Password must contain at least one special character");
        }

        // Check for common weak passwords
        if (IsCommonPassword(password))
        {
            // The whole password must match a list entry, ignoring case, so "PASSWORD" matches and
            // "Password9!" does not.
            errors.Add("This password is too common. Please choose a more unique password");
        }

        // Check for sequential characters
        if (HasSequentialOrRepeatedCharacters(password))
        {
            // Rejects four-character runs such as "abcd", "4321" or "aaaa".
            // HasSequentialOrRepeatedCharacters explains the counting.
            errors.Add("Password cannot contain sequential or repeated characters");
        }

        // Strength is computed even when the password is invalid, so a rejected password can still
        // carry a rating.
        return new PasswordValidationResult
        {
            IsValid = errors.Count == 0,
            Errors = errors,
            Strength = CalculatePasswordStrength(password)
        };
    }

    private PasswordStrength CalculatePasswordStrength(string password)
    {
        // The score runs from 0 to 8: three for length, four for character classes and one for
        // variety. "Tr0ub4dor&3x" has length 12 (2), all four classes (4) and 11 distinct
        // characters out of 12 (1), so it scores 7, which is Strong.
        int score = 0;

        // Length bonus
        if (password.Length >= 8) score++;
        if (password.Length >= 12) score++;
        if (password.Length >= 16) score++;

        // Character variety bonus
        if (password.Any(char.IsLower)) score++;
        if (password.Any(char.IsUpper)) score++;
        if (password.Any(char.IsDigit)) score++;
        if (password.Any(ch => "!@#$%^&*()_+-=[]{}|;:,.<>?".Contains(ch))) score++;

        // Entropy bonus - no repeating patterns
        if (password.Distinct().Count() >= password.Length * 0.7) score++;

        // 0–3 is Weak, 4–5 Moderate, 6–7 Strong. VeryStrong needs the full 8, which means a length
        // of at least 16, all four classes and the variety bonus.
        return score switch
        {
            <= 3 => PasswordStrength.Weak,
            <= 5 => PasswordStrength.Moderate,
            <= 7 => PasswordStrength.Strong,
            _ => PasswordStrength.VeryStrong
        };
    }

    /// <summary>
    /// The set is built again on each call and compared with OrdinalIgnoreCase.
    /// </summary>
    private bool IsCommonPassword(string password)
    {
        // List of common weak passwords (you could expand this or use a more comprehensive list)
        var commonPasswords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "password", "123456", "123456789", "12345678", "12345", "qwerty", "abc123",
            "password123", "admin", "letmein", "welcome", "monkey", "1234567890",
            "dragon", "master", "sunshine", "princess", "login"
        };

        return commonPasswords.Contains(password);
    }

    private bool HasSequentialOrRepeatedCharacters(string password)
    {
        // Check for sequential characters (123, abc, etc.)
        int sequentialCount = 0;
        int repeatedCount = 0;

        for (int i = 1; i < password.Length; i++)
        {
            // Check for sequential characters
            if (password[i] == password[i - 1] + 1 || password[i] == password[i - 1] - 1)
            {
                sequentialCount++;
                if (sequentialCount >= 3) return true;
            }
            else
            {
                sequentialCount = 0;
            }

            // Check for repeated characters
            if (password[i] == password[i - 1])
            {
                repeatedCount++;
                // A pair of equal characters also fails the ±1 test and resets sequentialCount.
                // Three equal pairs, as in "aaaa", return true, while "aaa" does not.
                if (repeatedCount >= 3) return true;
            }
            else
            {
                repeatedCount = 0;
            }
        }

        return false;
    }

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters. The one '=' pad is trimmed, leaving 43, and
    /// '+' and '/' are swapped for '-' and '_' so the token fits in a URL.
    /// </summary>
    private string GenerateSecureToken()
    {
        using var rng = RandomNumberGenerator.Create();
        var tokenBytes = new byte[32];
        rng.GetBytes(tokenBytes);
        return Convert.ToBase64String(tokenBytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// The hash is unsalted and the same for the same input, which is what lets ResetPasswordAsync
    /// find the record by hash. The output is standard Base64 of 32 bytes, always 44 characters.
    /// </summary>
    private string HashToken(string token)
    {
        using var sha256 = SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(token);
        var hash = sha256.ComputeHash(bytes);
        return Convert.ToBase64String(hash);
    }

    private async Task<AuthCredentials?> FindByResetTokenAsync(string hashedToken)
    {
        return await _authCredentialsRepository.GetByPasswordResetTokenAsync(hashedToken);
    }

    /// <summary>
    /// Uses the same lower-cased key format as RecordPasswordResetRequestAsync. With no cache entry
    /// the request is allowed. Otherwise times older than an hour are removed from the cached list
    /// itself, and three remaining attempts block a fourth.
    /// </summary>
    private async Task<bool> CanRequestPasswordResetAsync(string email)
    {
        // Check rate limiting for password reset requests
        var cacheKey = $"password_reset_attempts_{email.ToLowerInvariant()}";

        lock (_resetAttemptsLock)
        {
            if (_cache.TryGetValue(cacheKey, out List<DateTime>? recentAttempts))
            {
                var oneHourAgo = DateTime.UtcNow.AddHours(-1);
                recentAttempts.RemoveAll(time => time < oneHourAgo);

                // Allow maximum of 3 password reset requests per hour
                if (recentAttempts.Count >= 3)
                {
                    return false;
                }
            }
        }

        return await Task.FromResult(true);
    }

    private async Task RecordPasswordResetRequestAsync(string email)
    {
        // Record password reset request for rate limiting
        var normalizedEmail = email.ToLowerInvariant();
        var currentTime = DateTime.UtcNow;

        var cacheKey = $"password_reset_attempts_{normalizedEmail}";

        lock (_resetAttemptsLock)
        {
            if (!_cache.TryGetValue(cacheKey, out List<DateTime>? attempts))
            {
                attempts = new List<DateTime>();
            }

            attempts.Add(currentTime);
            // Each Set restarts a one-hour absolute expiry for the whole list. Older times inside
            // the list are removed later by the pruning in CanRequestPasswordResetAsync.
            _cache.Set(cacheKey, attempts, TimeSpan.FromHours(1)); // Keep track for 1 hour
        }

        await Task.CompletedTask;
    }
}

/// <summary>
/// Result of password change operation
/// </summary>
public class PasswordChangeResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Null when Success is true. On failure ChangePasswordAsync sets one of its fixed messages.
    /// </summary>
    public string? Error { get; set; }
    public List<string>? ValidationErrors { get; set; }
}

/// <summary>
/// Result of password validation
/// </summary>
public class PasswordValidationResult
{
    public bool IsValid { get; set; }
    public PasswordStrength Strength { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can read it without a null check.
    /// </summary>
    public List<string> Errors { get; set; } = new List<string>();
}
