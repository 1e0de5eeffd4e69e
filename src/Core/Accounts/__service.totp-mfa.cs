/*
 * Adds authenticator-app two-factor sign-in to a contact's stored credentials. EnableTotpAsync
 * creates a random Base32 secret and ten backup codes and saves the hashed codes with two-factor
 * still off; VerifyTotpSetupAsync switches it on once a correct code proves the app was set up;
 * ValidateTotpAsync then checks sign-in codes. Codes are computed locally with HMAC-SHA1 over
 * 30-second steps, accepting one step either side. Accepted TOTP codes are remembered in the
 * memory cache so the same code cannot pass twice, while each backup code is removed from the
 * stored list once used. DisableTotpAsync clears the secret and codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Platform.Core.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Core.Accounts;

namespace TorroZo.Services.Platform.Core.Accounts;

public class TotpMfaService : IOEliteService
{
    /// <summary>
    /// Loads the credentials record holding the secret, the enabled flag and the hashed backup
    /// codes by contact id; methods that change state write the whole record back.
    /// </summary>
    private AuthCredentialsRepository authCredentialsRepository;
    private ContactService contactService;
    /// <summary>
    /// Holds replay markers keyed by contact and code; as an in-memory cache, they are lost on
    /// restart and not shared between processes.
    /// </summary>
    private IMemoryCache cache;
    private PlatformAppConfig platformAppConfig;

    public TotpMfaService(AuthCredentialsRepository authCredentialsRepository, ContactService contactService,
        IMemoryCache cache, PlatformAppConfig platformAppConfig)
    {
        this.authCredentialsRepository = authCredentialsRepository;
        this.contactService = contactService;
        this.cache = cache;
        this.platformAppConfig = platformAppConfig;
    }

    private const string Issuer = "TorroZo";
    private const int TotpCodeLength = 6;
    /// <summary>
    /// Shared by code generation, validation and the otpauth URI; with the one-step tolerance a
    /// given code is accepted for up to 90 seconds.
    /// </summary>
    private const int TotpTimeStep = 30; // seconds
    private const int BackupCodeCount = 10;
    private const int BackupCodeLength = 8;

    public async Task<TotpSetupResult> EnableTotpAsync(DbObjectId contactId)
    {
        try
        {
            // Get contact and verify they exist
            var contact = await contactService.GetContactAsync(contactId);
            if (contact is null)
            {
                this.platformAppConfig.LogError($"Contact not found for ID: {contactId}");
                return new TotpSetupResult { Success = false, Error = "Contact not found" };
            }

            // Get auth credentials
            var credentials = await this.authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials is null)
            {
                return new TotpSetupResult { Success = false, Error = "AuthenticationConfig credentials not found" };
            }

            // Only a verified setup blocks this; while TwoFactorEnabled is still false, calling
            // again replaces the secret and backup codes, so a previously scanned QR code stops
            // matching.
            if (credentials.TwoFactorEnabled)
            {
                return new TotpSetupResult { Success = false, Error = "TOTP is already enabled for this account" };
            }

            // Generate secret key and backup codes
            var secretKey = GenerateSecretKey();
            var backupCodes = GenerateBackupCodes();

            // Save to database
            credentials.TotpSecretKey = secretKey;
            // Only SHA-256 hashes are stored; the plaintext list reaches the caller once, in the
            // result, and cannot be recovered later.
            credentials.BackupCodes = backupCodes.Select(code => HashBackupCode(code)).ToList();
            credentials.TwoFactorEnabled = false; // Not enabled until verified
  await authCredentialsRepository.UpdateAsync(credentials);

            // Generate QR code URI for authenticator apps
            var qrCodeUri = GenerateQrCodeUri(contact.PrimaryEmail, secretKey);

            return new TotpSetupResult
            {
                Success = true,
                SecretKey = secretKey,
                QrCodeUri = qrCodeUri,
                BackupCodes = backupCodes
            };
        }
        catch (Exception ex)
        {
           platformAppConfig.LogError( $"Error enabling TOTP for contact {contactId}", ex);
            return new TotpSetupResult
            {
                Success = false,
                Error = "An error occurred during TOTP setup"
            };
        }
    }

    /// <summary>
    /// Second step of setup: the first correct code flips TwoFactorEnabled on. Returns false when
    /// setup was never started, the code is wrong or an error occurs, and true without checking the
    /// code when already enabled.
    /// </summary>
    public async Task<bool> VerifyTotpSetupAsync(DbObjectId contactId, string totpCode)
    {
        try
        {
            // Get auth credentials
            var credentials = await this.authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials is null || string.IsNullOrEmpty(credentials.TotpSecretKey))
            {
                this.platformAppConfig.LogWarning(
                    $"TOTP verification attempted for contact {contactId} without setup");
                return false;
            }

            // If already enabled, return true
            if (credentials.TwoFactorEnabled)
            {
             
                this.platformAppConfig.LogInformation($"TOTP already enabled for contact {contactId}");
                return true;
            }

            // Validate the provided code
            if (!ValidateTotpCode(credentials.TotpSecretKey, totpCode))
            {
                this.platformAppConfig.LogWarning(
                    $"Invalid TOTP code during setup verification for contact {contactId}");
                return false;
            }

            // Enable TOTP
            credentials.TwoFactorEnabled = true;
           await authCredentialsRepository.UpdateAsync(credentials);

            this.platformAppConfig.LogInformation($"TOTP successfully enabled for contact {contactId}");
            return true;
        }
        catch (Exception ex)
        {
            this.platformAppConfig.LogError($"Error verifying TOTP setup for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Accepts either a current TOTP code or an unused backup code in the same parameter. The
    /// replay check runs first for any input, then TOTP, then the backup list; Method in the result
    /// says which one matched.
    /// </summary>
    public async Task<TotpValidationResult> ValidateTotpAsync(DbObjectId contactId, string totpCode)
    {
        try
        {
            // Get auth credentials
            var authCredentials = await this.authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials is null)
            {
                return new TotpValidationResult { IsValid = false, Error = "AuthenticationConfig credentials not found" };
            }

            if (!authCredentials.TwoFactorEnabled || string.IsNullOrEmpty(authCredentials.TotpSecretKey))
            {
                return new TotpValidationResult { IsValid = false, Error = "Two-factor authentication is not enabled" };
            }

            // Runs before validation, so a code already accepted within its cache window is
            // refused even though it would still fall inside the one-step tolerance.
            if (await IsCodeRecentlyUsedAsync(contactId, totpCode))
            {
                this.platformAppConfig.LogWarning($"TOTP code replay attempt for contact {contactId}");
                return new TotpValidationResult { IsValid = false, Error = "Code has already been used" };
            }

            // Try TOTP validation first
            if (ValidateTotpCode(authCredentials.TotpSecretKey, totpCode))
            {
                // Recorded only after success, so wrong guesses create no cache entries.
                await RecordCodeUsageAsync(contactId, totpCode);
                this.platformAppConfig.LogInformation($"Valid TOTP code provided for contact {contactId}");
                return new TotpValidationResult { IsValid = true, Method = "TOTP" };
            }

            // Try backup code validation
            if (authCredentials.BackupCodes?.Any() == true)
            {
                var hashedCode = HashBackupCode(totpCode);
                if (authCredentials.BackupCodes.Contains(hashedCode))
                {
                    // Remove used backup code
                    authCredentials.BackupCodes.Remove(hashedCode);
                    await authCredentialsRepository.UpdateAsync(authCredentials);

                    this.platformAppConfig.LogInformation($"Valid backup code used for contact {contactId}");
                    return new TotpValidationResult { IsValid = true, Method = "BackupCode" };
                }
            }

           this.platformAppConfig.LogWarning($"Invalid TOTP/backup code for contact {contactId}");
            return new TotpValidationResult { IsValid = false, Error = "Invalid authentication code" };
        }
        catch (Exception ex)
        {
            this.platformAppConfig.LogError($"Error validating TOTP for contact {contactId}", ex);
           return new TotpValidationResult { IsValid = false, Error = "An error occurred during validation" };
        }
    }

    /// <summary>
    /// Returns false for empty input or any length other than 6, then compares against codes for
    /// the previous, current and next step. Example: at Unix time 1,700,000,000 the current step is
    /// 1,700,000,000 / 30 = 56,666,666 by integer division, so steps 56,666,665 to 56,666,667 are
    /// tried.
    /// </summary>
    private bool ValidateTotpCode(string secretKey, string code)
    {
        if (string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(code) || code.Length != TotpCodeLength)
            return false;

        var currentTimeStep = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / TotpTimeStep;

        // Check current time step and adjacent ones (for clock drift tolerance)
        for (var i = -1; i <= 1; i++)
        {
            var timeStep = currentTimeStep + i;
            var expectedCode = GenerateTotpCode(secretKey, timeStep);

            if (expectedCode == code)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Clears the flag, secret and backup codes together so a later EnableTotpAsync starts from
    /// scratch; returns false only when no credentials exist or saving throws.
    /// </summary>
    public async Task<bool> DisableTotpAsync(DbObjectId contactId)
    {
        try
        {
            // Get auth credentials
            var credentials = await this.authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials is null)
                return false;

            credentials.TwoFactorEnabled = false;
            credentials.TotpSecretKey = null;
            credentials.BackupCodes = null;
           await authCredentialsRepository.UpdateAsync(credentials);

            this.platformAppConfig.LogInformation($"TOTP disabled for contact {contactId}");
            return true;
        }
        catch (Exception ex)
        {
            this.platformAppConfig.LogError($"Error disabling TOTP for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Replaces all stored hashes, so every earlier backup code stops working. Returns the new
    /// plaintext codes, or null when credentials are missing, two-factor is off, or an error
    /// occurs.
    /// </summary>
    public async Task<List<string>> RegenerateBackupCodesAsync(DbObjectId contactId)
    {
        try
        {
            // Get auth credentials
            var credentials =await this.authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials is null || !credentials.TwoFactorEnabled)
                return null;

            var newBackupCodes = GenerateBackupCodes();
            credentials.BackupCodes = newBackupCodes.Select(code => HashBackupCode(code)).ToList();
            await authCredentialsRepository.UpdateAsync(credentials);

            this.platformAppConfig.LogInformation($"Backup codes regenerated for contact {contactId}");
            return newBackupCodes;
        }
        catch (Exception ex)
        {
            this.platformAppConfig.LogError($"Error regenerating backup codes for contact {contactId}", ex);
            return null;
        }
    }

    /// <summary>
    /// Counts stored hashes, which shrink by one per used backup code; missing credentials, a null
    /// list or an error all give 0.
    /// </summary>
    public async Task<int> GetRemainingBackupCodesAsync(DbObjectId contactId)
    {
        try
        {
            var credentials = await this.authCredentialsRepository.GetByContactIdAsync(contactId);
            return credentials?.BackupCodes?.Count ?? 0;
        }
        catch (Exception ex)
        {
            this.platformAppConfig.LogError($"Error getting backup code count for contact {contactId}", ex);
            return 0;
        }
    }

    // Helper methods for TOTP implementation
    private string GenerateSecretKey()
    {
        using var rng = RandomNumberGenerator.Create();
        var secretBytes = new byte[20]; // 160 bits for TOTP
        rng.GetBytes(secretBytes);
        // 20 bytes are 160 bits, which Base32Encode turns into exactly 32 characters with no
        // leftover bits and no padding.
        return Base32Encode(secretBytes);
    }

    private List<string> GenerateBackupCodes()
    {
        var codes = new List<string>();
        // One generator serves all ten codes; each 4-byte draw renders as 8 uppercase hex
        // characters through Convert.ToHexString.
        using var rng = RandomNumberGenerator.Create();

        for (var i = 0; i < BackupCodeCount; i++)
        {
            var codeBytes = new byte[4]; // Generate 8 hex characters
            rng.GetBytes(codeBytes);
            var code = Convert.ToHexString(codeBytes);
            codes.Add(code);
        }

        return codes;
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text, Base64-encoded; the same code always maps to the same string,
    /// which is what lets List.Contains find it later.
    /// </summary>
    private string HashBackupCode(string code)
    {
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(code));
        return Convert.ToBase64String(hash);
    }

    private string GenerateQrCodeUri(string accountName, string secretKey)
    {
        var encodedAccountName = Uri.EscapeDataString(accountName);
        var encodedIssuer = Uri.EscapeDataString(Issuer);
        return
            $"otpauth://totp/{encodedIssuer}:{encodedAccountName}?secret={secretKey}&issuer={encodedIssuer}&digits={TotpCodeLength}&period={TotpTimeStep}";
    }

    /// <summary>
    /// Computes one HOTP value for a time step: the step becomes an 8-byte big-endian counter,
    /// HMAC-SHA1 is keyed with the decoded secret, and dynamic truncation picks four hash bytes.
    /// </summary>
    private string GenerateTotpCode(string secretKey, long timeStep)
    {
        var key = Base32Decode(secretKey);
        var timeBytes = BitConverter.GetBytes(timeStep);

        // Reverse for big-endian
        if (BitConverter.IsLittleEndian)
            Array.Reverse(timeBytes);

        using var hmac = new HMACSHA1(key);
        var hash = hmac.ComputeHash(timeBytes);

        // The low nibble of the last of the 20 hash bytes gives an offset of 0 to 15, so bytes
        // offset to offset+3 stay within index 18. Masking the first byte with 0x7F clears the
        // sign bit, keeping the 31-bit value non-negative.
        var offset = hash[hash.Length - 1] & 0x0F;
        var code = ((hash[offset] & 0x7F) << 24) |
                   ((hash[offset + 1] & 0xFF) << 16) |
                   ((hash[offset + 2] & 0xFF) << 8) |
                   (hash[offset + 3] & 0xFF);

        // Keeps the last six decimal digits and left-pads: 1,234,567,890 becomes 567,890 and 42
        // becomes "000042", so the string comparison in ValidateTotpCode always sees six
        // characters.
        code = code % (int)Math.Pow(10, TotpCodeLength);
        return code.ToString().PadLeft(TotpCodeLength, '0');
    }

    /// <summary>
    /// Accumulates bits 8 at a time and emits them 5 at a time from the top of the buffer, one
    /// alphabet character per 5 bits, with no padding characters.
    /// </summary>
    private string Base32Encode(byte[] bytes)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new StringBuilder();

        var buffer = 0;
        var bufferSize = 0;

        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bufferSize += 8;

            while (bufferSize >= 5)
            {
                result.Append(alphabet[(buffer >> (bufferSize - 5)) & 31]);
                bufferSize -= 5;
            }
        }

        // Leftover 1 to 4 bits are shifted left to fill one final character; a 20-byte secret
        // never reaches this because 160 is a multiple of 5.
        if (bufferSize > 0)
            result.Append(alphabet[(buffer << (5 - bufferSize)) & 31]);

        return result.ToString();
    }

    /// <summary>
    /// Upper-cases the input and skips any character outside the alphabet, such as '=' or spaces,
    /// emitting a byte whenever 8 bits are buffered; trailing bits short of a byte are dropped, so
    /// 32 characters give 20 bytes.
    /// </summary>
    private byte[] Base32Decode(string base32)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new List<byte>();

        var buffer = 0;
        var bufferSize = 0;

        var input = base32.ToUpper();
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            var value = alphabet.IndexOf(c);
            if (value < 0) continue;

            buffer = (buffer << 5) | value;
            bufferSize += 5;

            if (bufferSize >= 8)
            {
                result.Add((byte)(buffer >> (bufferSize - 8)));
                bufferSize -= 8;
            }
        }

        return result.ToArray();
    }
    
    /// <summary>
    /// Outside development any cache entry for this contact and code counts as used, and the
    /// entry's expiry ends the block; in development the stored timestamp is also checked against a
    /// 10-second window.
    /// </summary>
    private async Task<bool> IsCodeRecentlyUsedAsync(DbObjectId contactId, string code)
    {
        var cacheKey = $"totp_used_code_{contactId}_{code}";

        // Check if we're in development mode using ASPNETCORE_ENVIRONMENT or DOTNET_ENVIRONMENT
        var isDevelopment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development" ||
                            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development";

        if (isDevelopment)
        {
            // For development, use a much shorter window (10 seconds) since we don't auto-generate codes
            var usedCodeCacheKey = $"totp_used_code_{contactId}_{code}";
            if (cache.TryGetValue(usedCodeCacheKey, out var usedCodeTime) && usedCodeTime is DateTime recentTime)
            {
                // Check if this code was used recently (within 10 seconds) in development
                var timeSinceUse = DateTime.UtcNow.Subtract(recentTime);
                return timeSinceUse.TotalSeconds < 10;
            }
            return false;
        }

        return await Task.FromResult(cache.TryGetValue(cacheKey, out _));
    }

    /// <summary>
    /// Stores the acceptance time under the key IsCodeRecentlyUsedAsync reads. 90 seconds covers
    /// the three 30-second steps a code can be accepted in, so it cannot be replayed while still
    /// valid.
    /// </summary>
    private async Task RecordCodeUsageAsync(DbObjectId contactId, string code)
    {
        var cacheKey = $"totp_used_code_{contactId}_{code}";

        // Check if we're in development mode
        var isDevelopment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development" ||
                            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development";

        if (isDevelopment)
        {
            // For development, use a 10-second window to prevent accidental reuse
            cache.Set(cacheKey, DateTime.UtcNow, TimeSpan.FromSeconds(10));
        }
        else
        {
            cache.Set(cacheKey, DateTime.UtcNow, TimeSpan.FromSeconds(90));
        }
        await Task.CompletedTask;

    }
    
}
