/*
 * Sets up, checks and removes time-based one-time-password two-factor authentication for contacts,
 * keeping all state on their stored auth credentials. EnableTotpAsync writes a new Base32 secret
 * and hashed backup codes while leaving two-factor off, and VerifyTotpSetupAsync turns it on once
 * a code made from that secret is accepted. ValidateTotpAsync then checks login codes: first
 * against a replay cache, then as a TOTP code within a three-step window, and finally against the
 * hashed backup codes, consuming one on use. Every public method catches exceptions, logs them and
 * returns a failure value instead of throwing.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Global;
using TorroZo.Data.Platform.Accounts;

namespace TorroZo.Services.Platform.Accounts;

public class TotpMfaService : IOEliteService
{
    private readonly AuthCredentialsRepository _authCredentialsRepository;
    private readonly ContactService _contactService;
    private readonly IMemoryCache _cache;
    private readonly PlatformAppConfig _platformAppConfig;
    /// <summary>
    /// Used as the label prefix and the issuer parameter in the provisioning URI shown as a QR
    /// code.
    /// </summary>
    private const string Issuer = "TorroZo";
    /// <summary>
    /// Digits per TOTP code; ValidateTotpCode rejects any other length, GenerateTotpCode pads to
    /// it, and it is sent to authenticator apps as the digits parameter.
    /// </summary>
    private const int TotpCodeLength = 6;
    /// <summary>
    /// Seconds per time step, so Unix time 90 falls in step 3; it is also sent as the URI period,
    /// so the app and the server count steps the same way.
    /// </summary>
    private const int TotpTimeStep = 30;
    /// <summary>
    /// Number of backup codes made per generation, each returned once in plain text and stored only
    /// as a hash.
    /// </summary>
    private const int BackupCodeCount = 10;
    private const int BackupCodeLength = 8;

    public TotpMfaService(
        AuthCredentialsRepository authCredentialsRepository,
        ContactService contactService,
        IMemoryCache cache,
        PlatformAppConfig platformAppConfig)
    {
        _authCredentialsRepository = authCredentialsRepository;
        _contactService = contactService;
        _cache = cache;
        _platformAppConfig = platformAppConfig;
    }

    /// <summary>
    /// Fails if the contact or its credentials are missing or two-factor is already on. Calling it
    /// again before verification replaces the pending secret and backup codes, so any earlier QR
    /// code stops working.
    /// </summary>
    public async Task<TotpSetupResult> EnableTotpAsync(DbObjectId contactId)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                _platformAppConfig.LogError($"Contact not found for ID: {contactId}");
                return new TotpSetupResult
                {
                    Success = false,
                    Error = "Contact not found"
                };
            }

            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials == null)
            {
                return new TotpSetupResult
                {
                    Success = false,
                    Error = "AuthenticationConfig credentials not found"
                };
            }

            if (credentials.TwoFactorEnabled)
            {
                return new TotpSetupResult
                {
                    Success = false,
                    Error = "TOTP is already enabled for this account"
                };
            }

            var secretKey = GenerateSecretKey();
            var backupCodes = GenerateBackupCodes();

            // Store secret key and backup codes (but don't enable until verified)
            credentials.TotpSecretKey = secretKey;
            // Only SHA-256 hashes are stored; the plain codes exist only in the returned result,
            // so this is the moment they must be shown to the user.
            credentials.BackupCodes = backupCodes.Select(code => HashBackupCode(code)).ToList();
            credentials.TwoFactorEnabled = false; // Will be enabled after verification

            await _authCredentialsRepository.UpdateAsync(credentials);

            // The label uses the contact's primary email, and the secret is the same Base32 string
            // just stored.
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
            _platformAppConfig.LogError($"Error enabling TOTP for contact {contactId}", ex);
            return new TotpSetupResult
            {
                Success = false,
                Error = "An error occurred during TOTP setup"
            };
        }
    }

    /// <summary>
    /// Needs a stored secret and turns two-factor on only when the code matches a nearby time step.
    /// If two-factor is already on it returns true without looking at the code. A wrong code leaves
    /// the pending secret in place, so the user can retry.
    /// </summary>
    public async Task<bool> VerifyTotpSetupAsync(DbObjectId contactId, string totpCode)
    {
        try
        {
            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials == null || string.IsNullOrEmpty(credentials.TotpSecretKey))
            {
                _platformAppConfig.LogWarning($"TOTP verification attempted for contact {contactId} without setup");
                return false;
            }

            // If already enabled, setup is complete
            if (credentials.TwoFactorEnabled)
            {
                _platformAppConfig.LogInformation($"TOTP already enabled for contact {contactId}");
                return true;
            }

            // Validate the code to complete setup
            var isValidCode = ValidateTotpCode(credentials.TotpSecretKey, totpCode);
            if (!isValidCode)
            {
                _platformAppConfig.LogWarning($"Invalid TOTP code during setup verification for contact {contactId}");
                return false;
            }

            // Enable TOTP
            credentials.TwoFactorEnabled = true;
            // Saved only after a valid code, which shows the authenticator app holds the same
            // secret.
            await _authCredentialsRepository.UpdateAsync(credentials);

            _platformAppConfig.LogInformation($"TOTP successfully enabled for contact {contactId}");
            return true;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error verifying TOTP setup for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Order matters: the replay check runs first, so a TOTP code accepted within the last 90
    /// seconds is refused even though it is still inside the time window.
    /// </summary>
    public async Task<TotpValidationResult> ValidateTotpAsync(DbObjectId contactId, string totpCode)
    {
        try
        {
            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials == null)
            {
                return new TotpValidationResult
                {
                    IsValid = false,
                    Error = "AuthenticationConfig credentials not found"
                };
            }

            if (!credentials.TwoFactorEnabled || string.IsNullOrEmpty(credentials.TotpSecretKey))
            {
                return new TotpValidationResult
                {
                    IsValid = false,
                    Error = "Two-factor authentication is not enabled"
                };
            }

            // Check for replay attack
            var isRecentlyUsed = await IsCodeRecentlyUsedAsync(contactId, totpCode);
            if (isRecentlyUsed)
            {
                _platformAppConfig.LogWarning($"TOTP code replay attempt for contact {contactId}");
                return new TotpValidationResult
                {
                    IsValid = false,
                    Error = "Code has already been used"
                };
            }

            // First try TOTP validation
            var isValidTotp = ValidateTotpCode(credentials.TotpSecretKey, totpCode);
            if (isValidTotp)
            {
                // Recording the code is what lets the replay check above catch a second submission
                // inside the window.
                await RecordCodeUsageAsync(contactId, totpCode);
                _platformAppConfig.LogInformation($"Valid TOTP code provided for contact {contactId}");
                return new TotpValidationResult
                {
                    IsValid = true,
                    Method = "TOTP"
                };
            }

            // If TOTP fails, try backup codes
            if (credentials.BackupCodes?.Any() == true)
            {
                // Backup codes are eight uppercase hex characters from Convert.ToHexString, so
                // they never pass the six-digit TOTP check and always reach this branch; the input
                // is hashed exactly as typed, so only the uppercase form matches.
                var hashedCode = HashBackupCode(totpCode);
                if (credentials.BackupCodes.Contains(hashedCode))
                {
                    // Remove used backup code
                    credentials.BackupCodes.Remove(hashedCode);
                    // Saving the shortened list is what makes each backup code single-use; backup
                    // codes never enter the replay cache.
                    await _authCredentialsRepository.UpdateAsync(credentials);

                    _platformAppConfig.LogInformation($"Valid backup code used for contact {contactId}");
                    return new TotpValidationResult
                    {
                        IsValid = true,
                        Method = "BackupCode"
                    };
                }
            }

            _platformAppConfig.LogWarning($"Invalid TOTP/backup code for contact {contactId}");
            return new TotpValidationResult
            {
                IsValid = false,
                Error = "Invalid authentication code"
            };
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error validating TOTP for contact {contactId}", ex);
            return new TotpValidationResult
            {
                IsValid = false,
                Error = "An error occurred during validation"
            };
        }
    }

    private bool ValidateTotpCode(string secretKey, string code)
    {
        // Empty input, or a code whose length is not TotpCodeLength, is rejected before any
        // hashing.
        if (string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(code) || code.Length != TotpCodeLength)
            return false;

        // Integer division gives the step index, e.g. Unix time 1,000,000,000 / 30 = step
        // 33,333,333.
        var currentTimeStep = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / TotpTimeStep;

        // Check current and adjacent time steps to account for clock drift
        for (int i = -1; i <= 1; i++)
        {
            // With current step 33,333,333 the codes for 33,333,332, 33,333,333 and 33,333,334 are
            // tried; the three steps span 90 seconds, the same as the replay cache lifetime.
            var timeStep = currentTimeStep + i;
            var expectedCode = GenerateTotpCode(secretKey, timeStep);
            if (expectedCode == code)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Clears the flag, secret and backup codes together, so a later EnableTotpAsync starts from
    /// nothing; it asks for no code itself. Returns false when credentials are missing or saving
    /// throws.
    /// </summary>
    public async Task<bool> DisableTotpAsync(DbObjectId contactId)
    {
        try
        {
            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials == null)
                return false;

            credentials.TwoFactorEnabled = false;
            credentials.TotpSecretKey = null;
            credentials.BackupCodes = null;

            await _authCredentialsRepository.UpdateAsync(credentials);

            _platformAppConfig.LogInformation($"TOTP disabled for contact {contactId}");
            return true;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error disabling TOTP for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Replaces every existing backup code with a fresh set and returns the plain codes; null means
    /// no credentials, two-factor not enabled, or an error.
    /// </summary>
    public async Task<List<string>?> RegenerateBackupCodesAsync(DbObjectId contactId)
    {
        try
        {
            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (credentials == null || !credentials.TwoFactorEnabled)
                return null;

            var newBackupCodes = GenerateBackupCodes();
            credentials.BackupCodes = newBackupCodes.Select(code => HashBackupCode(code)).ToList();

            await _authCredentialsRepository.UpdateAsync(credentials);

            _platformAppConfig.LogInformation($"Backup codes regenerated for contact {contactId}");
            return newBackupCodes;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error regenerating backup codes for contact {contactId}", ex);
            return null;
        }
    }

    public async Task<int> GetRemainingBackupCodesAsync(DbObjectId contactId)
    {
        try
        {
            var credentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // Counts stored hashes, which drop by one for each backup code used; missing
            // credentials or a null list give 0.
            return credentials?.BackupCodes?.Count ?? 0;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Error getting backup code count for contact {contactId}", ex);
            return 0;
        }
    }

    private string GenerateSecretKey()
    {
        using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        var bytes = new byte[20]; // 160 bits
        rng.GetBytes(bytes);
        // 20 bytes encode to exactly 32 Base32 characters (160 / 5), with no leftover bits.
        return Base32Encode(bytes);
    }

    private List<string> GenerateBackupCodes()
    {
        var codes = new List<string>();
        using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        
        for (int i = 0; i < BackupCodeCount; i++)
        {
            // Four random bytes give eight hex digits, about 4.3 billion possible codes.
            var bytes = new byte[4];
            rng.GetBytes(bytes);
            var code = Convert.ToHexString(bytes);
            codes.Add(code);
        }
        return codes;
    }
    
    /// <summary>
    /// SHA-256 over the UTF-8 bytes, Base64-encoded from 32 bytes into 44 characters; the same
    /// input always gives the same string, which is what lets ValidateTotpAsync find a code with
    /// Contains.
    /// </summary>
    private string HashBackupCode(string code)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        return Convert.ToBase64String(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(code)));
    }

    /// <summary>
    /// Builds the otpauth URI authenticator apps read from a QR code, with label Issuer:account and
    /// the account escaped so '@' becomes %40. The secret goes in unescaped, which works because
    /// the Base32 alphabet has only letters and the digits 2 to 7.
    /// </summary>
    private string GenerateQrCodeUri(string accountName, string secretKey)
    {
        var encodedAccountName = Uri.EscapeDataString(accountName);
        var encodedIssuer = Uri.EscapeDataString(Issuer);
        
        return $"otpauth://totp/{encodedIssuer}:{encodedAccountName}?secret={secretKey}&issuer={encodedIssuer}&digits={TotpCodeLength}&period={TotpTimeStep}";
    }

    /// <summary>
    /// Computes one HOTP value for a step: HMAC-SHA1 of the 8-byte step counter keyed with the
    /// decoded secret, then dynamic truncation to TotpCodeLength digits.
    /// </summary>
    private string GenerateTotpCode(string secretKey, long timeStep)
    {
        var secretBytes = Base32Decode(secretKey);
        var timeStepBytes = BitConverter.GetBytes(timeStep);
        
        // Ensure big-endian byte order
        if (BitConverter.IsLittleEndian)
            Array.Reverse(timeStepBytes);

        using var hmac = new System.Security.Cryptography.HMACSHA1(secretBytes);
        var hash = hmac.ComputeHash(timeStepBytes);

        // Dynamic truncation
        int offset = hash[hash.Length - 1] & 0xf;
        // The offset is 0 to 15 on a 20-byte SHA-1 hash, so bytes offset to offset+3 stay in
        // range; masking the first byte with 0x7f clears the sign bit, giving a non-negative
        // 31-bit number.
        var code = ((hash[offset] & 0x7f) << 24) |
                   ((hash[offset + 1] & 0xff) << 16) |
                   ((hash[offset + 2] & 0xff) << 8) |
                   (hash[offset + 3] & 0xff);

        // Keeps the last six digits, e.g. 1,234,567,890 % 1,000,000 = 567,890.
        code %= (int)Math.Pow(10, TotpCodeLength);
        // Short values are zero-padded, so 42 becomes 000042 and matches what an authenticator
        // shows.
        return code.ToString().PadLeft(TotpCodeLength, '0');
    }

    /// <summary>
    /// Emits 5 bits per character from a buffer fed 8 bits per byte, with no '=' padding. Example:
    /// byte 0xFF gives index 31 ('7'), then the 3 leftover bits are shifted up to 11100 = 28 ('4'),
    /// so the output is "74".
    /// </summary>
    private string Base32Encode(byte[] bytes)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new System.Text.StringBuilder();
        
        int buffer = 0;
        int bitsLeft = 0;

        foreach (byte b in bytes)
        {
            buffer = (buffer << 8) | b;
            bitsLeft += 8;

            while (bitsLeft >= 5)
            {
                result.Append(alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                bitsLeft -= 5;
            }
        }

        if (bitsLeft > 0)
        {
            result.Append(alphabet[(buffer << (5 - bitsLeft)) & 31]);
        }

        return result.ToString();
    }

    /// <summary>
    /// Reverses Base32Encode: uppercases the input, skips characters outside the alphabet such as
    /// spaces or '=', and emits a byte whenever 8 bits have gathered. Trailing bits under 8 are
    /// dropped, so 32 characters give back exactly 20 bytes.
    /// </summary>
    private byte[] Base32Decode(string base32)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new List<byte>();
        
        int buffer = 0;
        int bitsLeft = 0;

        foreach (char c in base32.ToUpper())
        {
            int index = alphabet.IndexOf(c);
            if (index < 0) continue;

            buffer = (buffer << 5) | index;
            bitsLeft += 5;

            if (bitsLeft >= 8)
            {
                result.Add((byte)(buffer >> (bitsLeft - 8)));
                bitsLeft -= 8;
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// The cache key joins contact and code, so the same code used by another contact is not
    /// affected. Outside Development any cached entry counts as used until it expires after 90
    /// seconds.
    /// </summary>
    private async Task<bool> IsCodeRecentlyUsedAsync(DbObjectId contactId, string code)
    {
        // Skip replay protection in development environment
        if (Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development" ||
            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development")
        {
            // In development, allow code reuse within 10 seconds for testing purposes
            var devCacheKey = $"totp_used_code_{contactId}_{code}";
            // The stored value is the UTC time of use; reuse is refused only while under 10
            // seconds have passed, which the 10-second expiry set in RecordCodeUsageAsync also
            // enforces.
            if (_cache.TryGetValue(devCacheKey, out var timestamp) && timestamp is DateTime usedTime)
            {
                var timeSinceUsed = DateTime.UtcNow.Subtract(usedTime);
                // Allow reuse after 10 seconds in development
                return timeSinceUsed.TotalSeconds < 10;
            }
            return false;
        }

        var cacheKey = $"totp_used_code_{contactId}_{code}";
        // Task.FromResult wraps the synchronous cache lookup so the method keeps its async
        // signature.
        return await Task.FromResult(_cache.TryGetValue(cacheKey, out _));
    }

    private async Task RecordCodeUsageAsync(DbObjectId contactId, string code)
    {
        // Must match the key format in IsCodeRecentlyUsedAsync, and the stored UTC time is what
        // its Development branch reads back.
        var cacheKey = $"totp_used_code_{contactId}_{code}";

        // Cache for 90 seconds (3 time steps) - but shorter in development
        if (Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development" ||
            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development")
        {
            _cache.Set(cacheKey, DateTime.UtcNow, TimeSpan.FromSeconds(10)); // 10 seconds for development
        }
        else
        {
            _cache.Set(cacheKey, DateTime.UtcNow, TimeSpan.FromSeconds(90)); // 90 seconds for production
        }

        await Task.CompletedTask;
    }
}

/// <summary>
/// Filled by EnableTotpAsync: Error on failure; SecretKey, QrCodeUri and the plain BackupCodes on
/// success.
/// </summary>
public class TotpSetupResult
{
    public bool Success { get; set; }
    public string Error { get; set; }
    public string SecretKey { get; set; }
    public string QrCodeUri { get; set; }
    public List<string>? BackupCodes { get; set; }
}

/// <summary>
/// Filled by ValidateTotpAsync: Error only on failure, Method only on success.
/// </summary>
public class TotpValidationResult
{
    public bool IsValid { get; set; }
    public string Error { get; set; }
    public string Method { get; set; } // "TOTP" or "BackupCode"
}
