/*
 * Authenticates contacts against stored password credentials and issues HMAC-signed JWT access
 * tokens with random refresh tokens. Accounts that exist only in the legacy user store are moved
 * onto new credentials the first time they log in. A password login runs through contact lookup,
 * credential lookup, lockout check, password check, merchant-access check and a two-factor gate.
 * Only after all of these does it record the login, build the token pair and save the refresh
 * token on the credentials record. When two-factor is on, the password step ends by throwing
 * TwoFactorRequiredException, and AuthenticateWithTotpAsync completes the login with a code.
 * Failures come back as null for unknown users or missing data, or as UnauthorizedAccessException
 * with details in its Data dictionary; two static methods sign and validate free-form tokens with
 * a secret read from IConfiguration.
 */
using TorroZo.Common;
using TorroZo.Common.Platform.Core.Accounts;
using TorroZo.Common.Platform.Security;
using TorroZo.Common.Security;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using global::TorroZo.Data.Platform.Core.Accounts;
using TorroZo.Common.Global;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Platform;
using TorroZo.Services.Platform.Old.Accounts;
using TorroZo.Services.Platform.Security;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.Tokens;

namespace TorroZo.Services.Platform.Core.Accounts;

/// <summary>
/// Keeps no per-login state in fields: each field is set once in the constructor, and failed
/// counts, lockout ends, refresh tokens and login stamps live on AuthCredentials records loaded and
/// saved through the repository.
/// </summary>
public class NativeAuthService : IOEliteService
{
    /// <summary>
    /// Built in the constructor rather than injected; the same instance hashes passwords on
    /// migration, user creation and password change and verifies them in ValidatePassword, so every
    /// hash written here uses its format.
    /// </summary>
    private readonly PasswordHasher<Contact> _passwordHasher;
    private readonly AuthCredentialsRepository _authCredentialsRepo;

    private readonly ContactService _contactService;
    private readonly LegacyUserService _legacyUserService;
    private readonly PermissionService _permissionService;
    private readonly TotpMfaService _totpMfaService;
    private readonly PlatformAppConfig _platformAppConfig;

    /// <summary>
    /// Exposes the platform config, which also carries the logging methods, the JWT issuer and the
    /// signing secret used by the token builders below.
    /// </summary>
    public PlatformAppConfig platformAppConfig => _platformAppConfig;

    /// <summary>
    /// Only stores the dependencies and loads nothing, so a missing signing secret or issuer
    /// surfaces only when the first token is built.
    /// </summary>
    public NativeAuthService(PlatformAppConfig platformAppConfig,
        AuthCredentialsRepository authCredentialsRepository,
        ContactService contactService,
        LegacyUserService legacyUserService,
        PermissionService permissionService,
        TotpMfaService totpMfaService,
        IMemoryCache cache)
    {
        _authCredentialsRepo = authCredentialsRepository;

        _contactService = contactService;
        _legacyUserService = legacyUserService;
        _permissionService = permissionService;
        _totpMfaService = totpMfaService;
        _passwordHasher = new PasswordHasher<Contact>();
        _platformAppConfig = platformAppConfig;
    }

    #region Native Authentication Methods

    /// <summary>
    /// Returns a token pair only when every check passes. It returns null for blank input, an
    /// unknown contact, or a not-yet-migrated user failing legacy authentication, and throws for
    /// lockout, wrong password, merchant mismatch or pending two-factor, so callers must handle
    /// both null and exceptions.
    /// </summary>
    public async Task<AuthTokenResponse> AuthenticateAsync(string emailOrUsername, string password,
        Merchant? ownerMerchant = null, List<PlatformRole>? operatingPlatformRoles = null)
    {
        // Blank input is rejected before any lookup, so it never reaches the store and never
        // counts as a failed attempt.
        if (string.IsNullOrWhiteSpace(emailOrUsername) || string.IsNullOrWhiteSpace(password))
        {
            _platformAppConfig.LogWarning("AuthenticationConfig failed: empty email/username or password");
            return null;
        }

        try
        {
            _platformAppConfig.LogInformation("Looking for contact with email/username: " + emailOrUsername);
            // One identifier may be an email or a username; which field matched is decided inside
            // ContactService.
            var contact = await _contactService.GetContactByEmailOrUsernameAsync(emailOrUsername);
            if (contact == null)
            {
                _platformAppConfig.LogWarning("Contact not found for email/username: " + emailOrUsername);
                return null;
            }

            _platformAppConfig.LogInformation($"Found contact: {contact.Id}, email: {contact.PrimaryEmail}");
            var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contact.Id);
            // A contact without credentials takes the legacy path, which returns null on a wrong
            // password instead of throwing, and no failed attempt is recorded by this service for
            // it.
            if (authCredentials == null)
            {
                // no auth credentials, may be migration case, check in LegacyUsers
                var result =
                    await AttemptLegacyUserMigration(emailOrUsername, password, contact, ownerMerchant,
                        operatingPlatformRoles);
                return result;
            }

            // Lockout is checked before the password, so while locked even the correct password is
            // refused and further attempts add nothing to the failed count.
            if (IsAccountLockedOut(authCredentials))
            {
                // LockoutEndUtc cannot be null here because IsAccountLockedOut returns true only
                // when it has a value. Example: an end 90 seconds ahead gives 1.5 minutes, which
                // Math.Ceiling rounds to 2 in both the message and minutes_remaining.
                var timeRemaining = authCredentials.LockoutEndUtc.Value - DateTime.UtcNow;
                var minutesRemaining = timeRemaining.TotalMinutes;
                var lockoutException = new UnauthorizedAccessException(
                    $"Account is locked due to too many failed login attempts. Please try again in {Math.Ceiling(minutesRemaining)} minute(s).")
                {
                    Data =
                    {
                        ["lockout_end"] = authCredentials.LockoutEndUtc.Value,
                        ["minutes_remaining"] = Math.Ceiling(minutesRemaining)
                    }
                };
                throw lockoutException;
            }

            // The failed attempt is recorded before the exception is built so the counts in the
            // message and Data already include this attempt.
            if (!ValidatePassword(contact, authCredentials.PasswordHash, password))
            {
                await RecordFailedLoginAttempt(authCredentials);
                // RecordFailedLoginAttempt has already incremented AccessFailedCount. Example: 2
                // earlier failures become 3, giving 5 - 3 = 2 remaining; 4 earlier failures reach
                // 5 and switch to the locked message. If the count already stood at 5 or more with
                // the lock expired, remaining_attempts drops to zero or below while is_locked is
                // true. The threshold 5 and the 30-minute wording are fixed text here; no lockout
                // end is set in this method.
                var remainingAttempts = 5 - authCredentials.AccessFailedCount;

                var passwordException = new UnauthorizedAccessException(
                    authCredentials.AccessFailedCount >= 5
                        ? "Account has been locked due to too many failed login attempts. Please try again in 30 minutes."
                        : $"Invalid username or password. You have {remainingAttempts} attempt(s) remaining before your account is locked.")
                {
                    Data =
                    {
                        ["failed_attempts"] = authCredentials.AccessFailedCount,
                        ["remaining_attempts"] = remainingAttempts,
                        ["is_locked"] = authCredentials.AccessFailedCount >= 5
                    }
                };
                throw passwordException;
            }

            // The merchant check runs only when a merchant with a non-empty id and at least one
            // operating role are both supplied; if either is missing, any contact with the right
            // password passes this step.
            if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty() &&
                (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0 &&
                 !ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles)))
            {
                throw new UnauthorizedAccessException("Contact not member of the merchant");
            }

            // Check if 2FA is enabled
            if (authCredentials.TwoFactorEnabled)
            {
                // With two-factor on, no login is recorded and no tokens are issued. The exception
                // carries contact_id and merchant_id for the follow-up AuthenticateWithTotpAsync
                // call, and merchant_id is null when no merchant was given.
                _platformAppConfig.LogInformation(
                    $"2FA is enabled for contact {contact.Id}, awaiting TOTP validation");
                var twoFactorException = new TwoFactorRequiredException(
                    "Two-factor authentication is required")
                {
                    Data =
                    {
                        ["contact_id"] = contact.Id.ToString(),
                        ["merchant_id"] = ownerMerchant?.Id.ToString()
                    }
                };
                // Set outside the initializer on the same Data dictionary, so callers see
                // requires_2fa next to the two ids.
                twoFactorException.Data["requires_2fa"] = true;
                throw twoFactorException;
            }

            // The login is recorded first, then tokens are built, then the refresh token is
            // written onto this same credentials object and saved by StoreRefreshToken.
            await RecordSuccessfulLogin(authCredentials);
            var tokens = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);
            await StoreRefreshToken(authCredentials, tokens.RefreshToken);
            return tokens;
        }
        catch (Exception)
        {
            // A bare throw passes every exception, including the lockout, password and two-factor
            // ones built above, to the caller with its original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Completes a TOTP-protected authentication using a pre-validated login challenge.
    /// The password/challenge token must be validated by the application layer before calling this method.
    /// </summary>
    public async Task<AuthTokenResponse> AuthenticateWithTotpAsync(
        DbObjectId contactId,
        string totpCode,
        Merchant? ownerMerchant = null,
        List<PlatformRole>? operatingPlatformRoles = null)
    {
        try
        {
            // Returns null rather than throwing when the contact is gone or two-factor is not
            // enabled; each case logs its own warning, but the null result alone does not tell
            // them apart.
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                _platformAppConfig.LogWarning($"Contact not found for 2FA completion: {contactId}");
                return null;
            }

            var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
            if (authCredentials == null || !authCredentials.TwoFactorEnabled)
            {
                _platformAppConfig.LogWarning($"2FA not enabled for contact {contactId}");
                return null;
            }

            // Code checking belongs to TotpMfaService; an invalid code throws with that service's
            // error text, or a generic message when Error is null.
            var totpResult = await _totpMfaService.ValidateTotpAsync(contactId, totpCode);
            if (!totpResult.IsValid)
            {
                _platformAppConfig.LogWarning(
                    $"Invalid TOTP code for contact {contactId}: {totpResult.Error}");
                throw new UnauthorizedAccessException(totpResult.Error ?? "Invalid authentication code");
            }

            // Same merchant rule as the password path; the pattern { Count: > 0 } is also false
            // for a null list, so the check is skipped without roles.
            if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty() &&
                operatingPlatformRoles is { Count: > 0 } &&
                !ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles))
            {
                throw new UnauthorizedAccessException("Contact not member of the merchant");
            }

            // The login is recorded only after both the code and merchant checks pass, and the
            // method reported by the TOTP result is logged.
            await RecordSuccessfulLogin(authCredentials);
            _platformAppConfig.LogInformation(
                $"2FA authentication successful for contact {contactId} using {totpResult.Method}");

            // Tokens come from the same builder as the password path, so a two-factor login ends
            // with the same claims and a saved refresh token.
            var tokens = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);
            await StoreRefreshToken(authCredentials, tokens.RefreshToken);
            return tokens;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Builds tokens with no credential, lockout or merchant check and does not save the refresh
    /// token; since ValidateRefreshTokenAsync finds records through the repository by stored token,
    /// a caller that needs refresh must pass the token to StoreRefreshToken itself.
    /// </summary>
    public AuthTokenResponse GenerateTokensForContact(Contact contact, List<PlatformRole> platformRoles,
        Merchant? merchant)
    {
        // This method is extracted from AuthenticateAsync to allow 2FA flow to reuse token generation
        return GenerateJwtToken(contact, platformRoles, merchant);
    }

    /// <summary>
    /// Generate tokens for impersonation (preserves original user context)
    /// </summary>
    public AuthTokenResponse GenerateImpersonationTokensForContact(Contact contact, List<PlatformRole> platformRoles,
        Merchant? merchant, string impersonatedBy)
    {
        // Nothing is checked or saved here either; the token differs by carrying
        // torrozo:impersonated_by and by using the merchant-style role mapping for every contact.
        return GenerateImpersonationJwtToken(contact, platformRoles, merchant, impersonatedBy);
    }

    /// <summary>
    /// A null or empty hash or password fails before the hasher is called, so such input is
    /// reported as a mismatch rather than an exception.
    /// </summary>
    private bool ValidatePassword(Contact contact, string storedHash, string password)
    {
        if (string.IsNullOrEmpty(storedHash) || string.IsNullOrEmpty(password))
            return false;

        var result = _passwordHasher.VerifyHashedPassword(contact, storedHash, password);
        // SuccessRehashNeeded counts as a match so hashes in an older format still log in; the
        // stored hash is not rewritten here.
        return result == PasswordVerificationResult.Success ||
               result == PasswordVerificationResult.SuccessRehashNeeded;
    }

    /// <summary>
    /// Moves a user that exists only in the legacy store onto new credentials. LegacyUserService
    /// checks the password; on success the plain password is rehashed with this service's hasher.
    /// </summary>
    private async Task<AuthTokenResponse> AttemptLegacyUserMigration(string emailOrUsername, string password,
        Contact contact, Merchant? ownerMerchant, List<PlatformRole>? operatingPlatformRoles)
    {
        var legacyUser = await _legacyUserService.AuthenticateLegacyUserAsync(emailOrUsername, password);
        if (legacyUser == null)
            return null;

        // Legacy flags and the failed count are copied, so a lock or a two-factor setting carries
        // over. A legacy lockout end of DateTime.MinValue is stored as null, which
        // IsAccountLockedOut treats as not locked. LastLoginUtc and LoginCount are set directly
        // instead of through RecordSuccessfulLogin.
        var authCredentials = new AuthCredentials()
        {
            ContactId = contact.Id,
            PasswordHash = _passwordHasher.HashPassword(contact, password),
            SecurityStamp = Guid.NewGuid().ToString(),
            EmailConfirmed = legacyUser.EmailConfirmed,
            PhoneNumberConfirmed = legacyUser.PhoneNumberConfirmed,
            TwoFactorEnabled = legacyUser.TwoFactorEnabled,
            LockoutEnabled = legacyUser.LockoutEnabled,
            LockoutEndUtc = legacyUser.LockoutEndDateUtc != DateTime.MinValue ? legacyUser.LockoutEndDateUtc : null,
            AccessFailedCount = legacyUser.AccessFailedCount,
            LastLoginUtc = DateTime.UtcNow,
            LoginCount = 1
        };
        // Credentials are saved before the lockout, merchant and two-factor checks, so even when
        // one of them throws, the next login for this contact finds credentials and takes the
        // normal path in AuthenticateAsync.
        await _authCredentialsRepo.CreateAsync(authCredentials);

        // Same lockout handling as AuthenticateAsync, applied to the copied legacy values: a
        // correct password still gets this exception while the copied end lies in the future and
        // LockoutEnabled was copied as true.
        if (IsAccountLockedOut(authCredentials))
        {
            var timeRemaining = authCredentials.LockoutEndUtc.Value - DateTime.UtcNow;
            var minutesRemaining = timeRemaining.TotalMinutes;
            var lockoutException = new UnauthorizedAccessException(
                $"Account is locked due to too many failed login attempts. Please try again in {Math.Ceiling(minutesRemaining)} minute(s).")
            {
                Data =
                {
                    ["lockout_end"] = authCredentials.LockoutEndUtc.Value,
                    ["minutes_remaining"] = Math.Ceiling(minutesRemaining)
                }
            };
            throw lockoutException;
        }

        if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty() &&
            (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0 &&
             !ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles)))
        {
            throw new UnauthorizedAccessException("Contact not member of the merchant");
        }

        // A copied TwoFactorEnabled ends the migration login like the normal path, leaving
        // AuthenticateWithTotpAsync to finish it against the credentials just created.
        if (authCredentials.TwoFactorEnabled)
        {
            _platformAppConfig.LogInformation(
                $"2FA is enabled for contact {contact.Id}, awaiting TOTP validation");
            var twoFactorException = new TwoFactorRequiredException(
                "Two-factor authentication is required")
            {
                Data =
                {
                    ["contact_id"] = contact.Id.ToString(),
                    ["merchant_id"] = ownerMerchant?.Id.ToString()
                }
            };
            twoFactorException.Data["requires_2fa"] = true;
            throw twoFactorException;
        }

        // StoreRefreshToken then updates the record just created with the refresh token and its
        // expiry.
        var tokens = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);
        await StoreRefreshToken(authCredentials, tokens.RefreshToken);
        return tokens;
    }


    /// <summary>
    /// Builds the access token and a fresh refresh token. It reads the signing secret on each call
    /// and queries PermissionService when roles are given; nothing is saved.
    /// </summary>
    private AuthTokenResponse GenerateJwtToken(Contact contact, List<PlatformRole>? operatingPlatformRoles,
        Merchant? ownerMerchant)
    {
        var tokenHandler = new JwtSecurityTokenHandler();
        // The UTF-8 bytes of the secret string are the HMAC key, so the exact string matters,
        // including case and whitespace.
        var key = Encoding.UTF8.GetBytes(GetJwtSecret());

        // Example: FirstName "Ann" with a null LastName interpolates to "Ann " and trims to "Ann";
        // both empty give an empty name claim.
        var fullName = $"{contact.FirstName} {contact.LastName}".Trim();
        // The owner merchant wins over the associated merchant; when the owner id is empty and
        // AssociatedMerchantId is null, the claim holds the string form of DbObjectId.Empty.
        var merchantId = contact.OwnerMerchantId.IsNotNullOrEmpty()
            ? contact.OwnerMerchantId
            : contact.AssociatedMerchantId ?? DbObjectId.Empty;

        // Base claims
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, contact.Id.ToString()),
            new(ClaimTypes.Email, contact.PrimaryEmail ?? ""),
            new(ClaimTypes.Name, fullName),
            new("torrozo:user_id", contact.Id.ToString()),
            new("torrozo:merchant_id", merchantId.ToString())
        };

        // Add platform roles (for multi-context support)
        var rolesList = new List<string>();
        // Role claims and perm_hash, and later user_type, torrozo:roles and role, appear only when
        // at least one role is passed; with none, the token carries just the base, owner merchant
        // and torrozo claims.
        if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0)
        {
            foreach (var role in operatingPlatformRoles)
            {
                // role.ToString() gives the enum member name, such as Finance_Admin, which also
                // fills platform_roles in the torrozo JSON.
                rolesList.Add(role.ToString());
                claims.Add(new Claim(ClaimTypes.Role, role.ToString()));
            }

            // The primary role is the one with the largest underlying enum value, whatever the
            // list order; only that role's permissions are hashed, not the union over all roles.
            var primaryRole = operatingPlatformRoles.OrderByDescending(r => (int)r).First();

            // Add permission hash instead of full list in JWT
            var permissionHash = GetPermissionHashForUser(contact.Id, primaryRole);
            claims.Add(new Claim("perm_hash", permissionHash));
        }

        // torrozo:owner_merchant_id is the merchant requested for this login, separate from
        // torrozo:merchant_id, which comes from the contact's own fields.
        if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty())
        {
            claims.Add(new Claim("torrozo:owner_merchant_id", ownerMerchant.Id.ToString()));
        }

        // Add TorroZo context
        var torrozoContext = new
        {
            user_id = contact.Id.ToString(),
            outlet_id = "",
            platform_roles = rolesList.ToArray(),
            modules = Array.Empty<string>(),
            permissions = Array.Empty<string>()
        };
        // Default System.Text.Json options keep the property names as written, giving JSON like
        // {"user_id":"<id>","outlet_id":"","platform_roles":["USER"],"modules":[],"permissions":[]};
        // outlet, modules and permissions are always empty here.
        claims.Add(new Claim("torrozo", System.Text.Json.JsonSerializer.Serialize(torrozoContext)));

        // Add user type based on roles
        if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0)
        {
            // This starting value is replaced by whichever of the three branches below runs.
            var userType = "customer";
            var userRoles = new List<string>();

            // Staff is decided by AssociatedMerchantId equal to the first predefined platform
            // account id; ValidateMerchantAccess instead recognizes platform staff by
            // OwnerMerchantId.
            if (contact.AssociatedMerchantId == OeCoreConfig.Presets.Platform.PredefinedPlatformAccountIds[0])
            {
                // Default platform merchant - platform staff roles
                userType = "staff";
                foreach (var role in operatingPlatformRoles)
                {
                    // Each role expands to one or more names. This table has no Merchant_Owner or
                    // Merchant_Staff case, so those and any other unlisted role fall back to the
                    // support names.
                    userRoles.AddRange(role switch
                    {
                        PlatformRole.USER => ["customer_contact"],
                        PlatformRole.TORROZO_Admin_Global => [
                            "global_admin",
                            "admin",
                            "super_admin"
                        ],
                        PlatformRole.TORROZO_Admin => ["admin", "super_admin"],
                        PlatformRole.TORROZO_Support => [
                            "support",
                            "torrozo_support"
                        ],
                        PlatformRole.Finance_Admin => ["finance_admin"],
                        PlatformRole.Finance_Operator => ["finance_operator"],
                        PlatformRole.Website_Admin => ["website_admin"],
                        PlatformRole.Website_Operator => ["website_operator"],
                        PlatformRole.Inventory_Admin => ["inventory_admin"],
                        PlatformRole.Inventory_Operator => ["inventory_operator"],
                        PlatformRole.Marketing_Admin => ["marketing_admin"],
                        PlatformRole.Marketing_Operator => ["marketing_operator"],
                        PlatformRole.Customer_Admin => ["customer_admin"],
                        PlatformRole.Customer_Operator => ["customer_operator"],
                        PlatformRole.Sales_Admin => ["sales_admin"],
                        PlatformRole.Sales_Operator => ["sales_operator"],
                        _ => ["support", "torrozo_support"]
                    });
                }
            }
            else if (contact.AssociatedMerchantId.IsNotNullOrEmpty())
            {
                // Merchant staff
                userType = "merchant";
                // The TORROZO roles have no case in this table, so for merchant staff they map to
                // merchant_staff along with any other unlisted role.
                foreach (var role in operatingPlatformRoles)
                {
                    userRoles.AddRange(role switch
                    {
                        PlatformRole.USER => ["customer_contact"],
                        PlatformRole.Merchant_Owner => ["merchant_owner", "admin"],
                        PlatformRole.Merchant_Staff => ["merchant_admin"],
                        PlatformRole.Finance_Admin => ["finance_admin"],
                        PlatformRole.Finance_Operator => ["finance_operator"],
                        PlatformRole.Website_Admin => ["website_admin"],
                        PlatformRole.Website_Operator => ["website_operator"],
                        PlatformRole.Inventory_Admin => ["inventory_admin"],
                        PlatformRole.Inventory_Operator => ["inventory_operator"],
                        PlatformRole.Marketing_Admin => ["marketing_admin"],
                        PlatformRole.Marketing_Operator => ["marketing_operator"],
                        PlatformRole.Customer_Admin => ["customer_admin"],
                        PlatformRole.Customer_Operator => ["customer_operator"],
                        PlatformRole.Sales_Admin => ["sales_admin"],
                        PlatformRole.Sales_Operator => ["sales_operator"],
                        _ => ["merchant_staff"]
                    });
                }
            }
            else
            {
                // Customer
                userType = "customer";
                // Same entries as the merchant table but with customer_contact as the fallback, so
                // a contact with no associated merchant still gets merchant_owner and admin for
                // Merchant_Owner.
                foreach (var role in operatingPlatformRoles)
                {
                    userRoles.AddRange(role switch
                    {
                        PlatformRole.USER => ["customer_contact"],
                        PlatformRole.Merchant_Owner => ["merchant_owner", "admin"],
                        PlatformRole.Merchant_Staff => ["merchant_admin"],
                        PlatformRole.Finance_Admin => ["finance_admin"],
                        PlatformRole.Finance_Operator => ["finance_operator"],
                        PlatformRole.Website_Admin => ["website_admin"],
                        PlatformRole.Website_Operator => ["website_operator"],
                        PlatformRole.Inventory_Admin => ["inventory_admin"],
                        PlatformRole.Inventory_Operator => ["inventory_operator"],
                        PlatformRole.Marketing_Admin => ["marketing_admin"],
                        PlatformRole.Marketing_Operator => ["marketing_operator"],
                        PlatformRole.Customer_Admin => ["customer_admin"],
                        PlatformRole.Customer_Operator => ["customer_operator"],
                        PlatformRole.Sales_Admin => ["sales_admin"],
                        PlatformRole.Sales_Operator => ["sales_operator"],
                        _ => ["customer_contact"]
                    });
                }
            }

            // Distinct keeps first occurrences in order. Example for staff with
            // [TORROZO_Admin_Global, TORROZO_Admin]: global_admin, admin, super_admin, admin,
            // super_admin reduces to global_admin, admin, super_admin.
            userRoles = userRoles.Distinct().ToList();
            claims.Add(new Claim("torrozo:user_type", userType));
            claims.Add(new Claim("torrozo:roles", System.Text.Json.JsonSerializer.Serialize(userRoles.ToArray())));

            // Add single role claim (for backward compatibility)
            if (userRoles.Any())
            {
                // The single role claim is the first name after Distinct, so it follows the order
                // of the roles passed in, unlike perm_hash, which uses the highest enum value; in
                // the example above it is global_admin.
                claims.Add(new Claim("role", userRoles.First()));
            }
        }

        // Lifetime is one hour from now, matching ExpiresIn = 3600 below; the issuer comes from
        // config and the audience is fixed, so validators must expect both values.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Expires = DateTime.UtcNow.AddHours(1),
            Issuer = _platformAppConfig.AppClientTorroZoApiIssuer,
            Audience = "torrozo-platform",
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256)
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        var tokenString = tokenHandler.WriteToken(token);

        // The refresh token is random and unrelated to the access token's content; it works only
        // once StoreRefreshToken saves it on a credentials record.
        var refreshToken = GenerateRefreshToken();

        return new AuthTokenResponse
        {
            AccessToken = tokenString,
            RefreshToken = refreshToken,
            TokenType = "Bearer",
            ExpiresIn = 3600,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Generate JWT token for impersonation (includes impersonation metadata)
    /// </summary>
    private AuthTokenResponse GenerateImpersonationJwtToken(Contact contact, List<PlatformRole>? operatingPlatformRoles,
        Merchant? ownerMerchant, string impersonatedBy)
    {
        // Shares its layout with GenerateJwtToken; it adds torrozo:impersonated_by and applies one
        // merchant-style role table whatever the contact's merchant fields.
        var tokenHandler = new JwtSecurityTokenHandler();
        var key = Encoding.UTF8.GetBytes(GetJwtSecret());

        var fullName = $"{contact.FirstName} {contact.LastName}".Trim();
        var merchantId = contact.OwnerMerchantId.IsNotNullOrEmpty()
            ? contact.OwnerMerchantId
            : contact.AssociatedMerchantId ?? DbObjectId.Empty;

        // Base claims with impersonation marker
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, contact.Id.ToString()),
            new(ClaimTypes.Email, contact.PrimaryEmail ?? ""),
            new(ClaimTypes.Name, fullName),
            new("torrozo:user_id", contact.Id.ToString()),
            new("torrozo:merchant_id", merchantId.ToString()),
            new("torrozo:impersonated_by", impersonatedBy) // ⚠️ CRITICAL: Marks this as impersonation token
        };

        // Add platform roles (for multi-context support)
        var rolesList = new List<string>();
        if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0)
        {
            foreach (var role in operatingPlatformRoles)
            {
                rolesList.Add(role.ToString());
                claims.Add(new Claim(ClaimTypes.Role, role.ToString()));
            }

            var primaryRole = operatingPlatformRoles.OrderByDescending(r => (int)r).First();

            // Add permission hash instead of full list in JWT
            var permissionHash = GetPermissionHashForUser(contact.Id, primaryRole);
            claims.Add(new Claim("perm_hash", permissionHash));
        }

        if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty())
        {
            claims.Add(new Claim("torrozo:owner_merchant_id", ownerMerchant.Id.ToString()));
        }

        // Add TorroZo context
        var torrozoContext = new
        {
            user_id = contact.Id.ToString(),
            outlet_id = "",
            platform_roles = rolesList.ToArray(),
            modules = Array.Empty<string>(),
            permissions = Array.Empty<string>()
        };
        claims.Add(new Claim("torrozo", System.Text.Json.JsonSerializer.Serialize(torrozoContext)));

        // Add user type based on roles
        if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0)
        {
            // The user type is always merchant here, so the staff and customer branches of
            // GenerateJwtToken never apply to impersonation tokens.
            var userType = "merchant";
            var userRoles = new List<string>();

            foreach (var role in operatingPlatformRoles)
            {
                // USER and the TORROZO roles have no case here, so each maps to merchant_staff.
                // Example: [USER, Finance_Admin] yields merchant_staff, finance_admin, and the
                // role claim becomes merchant_staff.
                userRoles.AddRange(role switch
                {
                    PlatformRole.Merchant_Owner => ["merchant_owner", "admin"],
                    PlatformRole.Merchant_Staff => ["merchant_admin"],
                    PlatformRole.Finance_Admin => ["finance_admin"],
                    PlatformRole.Finance_Operator => ["finance_operator"],
                    PlatformRole.Website_Admin => ["website_admin"],
                    PlatformRole.Website_Operator => ["website_operator"],
                    PlatformRole.Inventory_Admin => ["inventory_admin"],
                    PlatformRole.Inventory_Operator => ["inventory_operator"],
                    PlatformRole.Marketing_Admin => ["marketing_admin"],
                    PlatformRole.Marketing_Operator => ["marketing_operator"],
                    PlatformRole.Customer_Admin => ["customer_admin"],
                    PlatformRole.Customer_Operator => ["customer_operator"],
                    PlatformRole.Sales_Admin => ["sales_admin"],
                    PlatformRole.Sales_Operator => ["sales_operator"],
                    _ => ["merchant_staff"]
                });
            }

            userRoles = userRoles.Distinct().ToList();
            claims.Add(new Claim("torrozo:user_type", userType));
            claims.Add(new Claim("torrozo:roles", System.Text.Json.JsonSerializer.Serialize(userRoles.ToArray())));

            // Add single role claim (for backward compatibility)
            if (userRoles.Any())
            {
                // As in GenerateJwtToken, the single role claim is the first mapped name in the
                // order the roles were passed.
                claims.Add(new Claim("role", userRoles.First()));
            }
        }

        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Expires = DateTime.UtcNow.AddHours(1),
            Issuer = _platformAppConfig.AppClientTorroZoApiIssuer,
            Audience = "torrozo-platform",
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256)
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        var tokenString = tokenHandler.WriteToken(token);

        var refreshToken = GenerateRefreshToken();

        return new AuthTokenResponse
        {
            AccessToken = tokenString,
            RefreshToken = refreshToken,
            TokenType = "Bearer",
            ExpiresIn = 3600,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    private string GetJwtSecret()
    {
        // Both token builders read this PlatformAppConfig value, while the static methods at the
        // end read TorroZo:Auth:JwtSecret from IConfiguration, so tokens from the two groups share
        // a key only if both settings hold the same string.
        return _platformAppConfig.AppClientGlobalSecretKey;
    }

    private string GenerateRefreshToken()
    {
        // 32 bytes from the system cryptographic generator encode to a 44-character Base64 string
        // ending in one '=' pad; it may contain '+' and '/', so it needs escaping if sent in a
        // URL.
        var randomNumber = new byte[32];
        using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        rng.GetBytes(randomNumber);
        return Convert.ToBase64String(randomNumber);
    }

    /// <summary>
    /// Updates the refresh token for an existing user
    /// </summary>
    public async Task StoreRefreshToken(AuthCredentials authCredentials, string refreshToken)
    {
        // An empty token leaves the record untouched and nothing is saved.
        if (string.IsNullOrEmpty(refreshToken))
            return;

        // The record holds a single refresh token, so saving a new one replaces the previous value
        // in this field.
        authCredentials.RefreshToken = refreshToken;
        // Example: a token saved now expires 30 days later, after which ValidateRefreshTokenAsync
        // clears it and returns null.
        authCredentials.RefreshTokenExpiresUtc = DateTime.UtcNow.AddDays(30); // 30-day refresh token
        authCredentials.RefreshTokenLastUsedUtc = DateTime.UtcNow;

        await _authCredentialsRepo.UpdateAsync(authCredentials);
    }

    /// <summary>
    /// Validates and retrieves login info by refresh token
    /// </summary>
    public async Task<AuthCredentials?> ValidateRefreshTokenAsync(string refreshToken)
    {
        // An empty token returns null without touching the store.
        if (string.IsNullOrEmpty(refreshToken))
            return null;

        var profile = await _authCredentialsRepo.GetByRefreshTokenAsync(refreshToken);
        // An unknown token returns null. In the check below, a null expiry counts as not expired,
        // so a record with a token but no expiry always passes.
        if (profile == null)
            return null;

        // Check if refresh token is expired
        if (profile.RefreshTokenExpiresUtc.HasValue && profile.RefreshTokenExpiresUtc.Value < DateTime.UtcNow)
        {
            // Clear expired refresh token
            profile.RefreshToken = null;
            profile.RefreshTokenExpiresUtc = null;
            // Saving the cleared fields before returning null means a second attempt with the same
            // expired token finds no record at all.
            await _authCredentialsRepo.UpdateAsync(profile);
            return null;
        }

        // Returns the credentials record itself; RefreshTokenLastUsedUtc is not touched here, and
        // issuing new tokens is left to the caller.
        return profile;
    }

    /// <summary>
    /// [DEPRECATED] Gets full list of permissions for a user.
    /// Use GetPermissionHashForUser instead for JWT.
    /// </summary>
    /// <param name="contactId">The contact ID</param>
    /// <param name="role">The user's platform role</param>
    /// <returns>List of permission IDs the user should have</returns>
    [Obsolete("JWT no longer stores full permission list. Use GetPermissionHashForUser instead.")]
    private List<string> GetPermissionsForUser(DbObjectId contactId, PlatformRole role)
    {
        try
        {
            // Blocks on the async call with GetAwaiter().GetResult(), which rethrows the original
            // exception rather than an AggregateException, so the catch below sees the real error.
            var permissions = _permissionService.GetUserPermissionIdsAsync(contactId, role).GetAwaiter().GetResult();
            return permissions;
        }
        catch (Exception ex)
        {
            // Any failure is logged and becomes an empty list rather than an exception.
            _platformAppConfig.LogError($"Failed to get permissions for contact {contactId}: {ex.Message}", ex);
            // Fallback to empty list - no permissions means user has no platform access
            _platformAppConfig.LogError($"Permission system unavailable for contact {contactId}. Returning empty permissions.");
            return [];
        }
    }

    /// <summary>
    /// Gets a hash of the user's permissions for inclusion in JWT.
    /// This is much smaller than the full permission list.
    /// </summary>
    /// <param name="contactId">The contact ID</param>
    /// <param name="role">The user's platform role</param>
    /// <returns>SHA256 hash of the permissions</returns>
    private string GetPermissionHashForUser(DbObjectId contactId, PlatformRole role)
    {
        try
        {
            // Blocks on the permission lookup the same way; any exception it throws is caught
            // below.
            var permissions = _permissionService.GetUserPermissionIdsAsync(contactId, role).GetAwaiter().GetResult();
            // Sorting first makes the hash independent of the order in which ids come back.
            // Example: ["b","a"] and ["a","b"] both join to "a,b" and hash the same.
            var sortedPerms = permissions.OrderBy(x => x).ToList();
            var permString = string.Join(",", sortedPerms);

            // Compute SHA256 hash and encode as base64
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // SHA-256 gives 32 bytes, written as 44 Base64 characters; an empty permission
                // list still hashes the empty string to a full 44-character value.
                var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(permString));
                return Convert.ToBase64String(hashBytes);
            }
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Failed to compute permission hash for contact {contactId}: {ex.Message}", ex);
            // A failed lookup yields an empty claim, which differs from the hash of an empty
            // permission list, so the two cases produce different perm_hash values.
            return string.Empty; // Empty hash = no valid permissions at authentication time
        }
    }

    /// <summary>
    /// Check if account is locked out
    /// </summary>
    private bool IsAccountLockedOut(AuthCredentials authCredentials)
    {
        // Locked only when lockout is enabled and the end lies in the future; with LockoutEnabled
        // false a future end is ignored, and a past end means unlocked.
        if (authCredentials.LockoutEnabled && authCredentials.LockoutEndUtc.HasValue)
        {
            return authCredentials.LockoutEndUtc.Value > DateTime.UtcNow;
        }

        return false;
    }

    /// <summary>
    /// Record failed login attempt
    /// </summary>
    private async Task RecordFailedLoginAttempt(AuthCredentials authCredentials)
    {
        // The repository receives the count as it was before this attempt, then the local copy is
        // incremented so AuthenticateAsync can compute remaining attempts without reloading.
        // Example: a stored 2 is passed as 2 and the local count becomes 3.
        await _authCredentialsRepo.RecordFailedLoginAttemptAsync(authCredentials.Id, authCredentials.AccessFailedCount);
        authCredentials.AccessFailedCount++;
    }

    /// <summary>
    /// Record successful login
    /// </summary>
    private async Task RecordSuccessfulLogin(AuthCredentials authCredentials)
    {
        // Only delegates; what is reset or stamped on success is up to the repository.
        await _authCredentialsRepo.RecordSuccessfulLoginAsync(authCredentials.Id);
    }

    /// <summary>
    /// Validate if contact has access to the specified merchant with any of the given roles
    /// </summary>
    private bool ValidateMerchantAccess(Contact contact, Merchant merchant, List<PlatformRole> roles)
    {
        // Check if contact has any of the required roles for merchant access
        return roles.Any(role => role switch
        {
            PlatformRole.USER => contact.OwnerMerchantId == merchant.Id, // Merchant owner
            PlatformRole.Merchant_Owner => contact.AssociatedMerchantId == merchant.Id ||
                                           contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                               .PredefinedPlatformAccountIds[0], // Associated or platform staff
            PlatformRole.Merchant_Staff => contact.AssociatedMerchantId == merchant.Id ||
                                           contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                               .PredefinedPlatformAccountIds[0],
            PlatformRole.Finance_Admin => contact.AssociatedMerchantId == merchant.Id ||
                                          contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                              .PredefinedPlatformAccountIds[0],
            PlatformRole.Finance_Operator => contact.AssociatedMerchantId == merchant.Id ||
                                             contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                                 .PredefinedPlatformAccountIds[0],
            PlatformRole.Website_Admin => contact.AssociatedMerchantId == merchant.Id ||
                                          contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                              .PredefinedPlatformAccountIds[0],
            PlatformRole.Website_Operator => contact.AssociatedMerchantId == merchant.Id ||
                                             contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                                 .PredefinedPlatformAccountIds[0],
            PlatformRole.Inventory_Admin => contact.AssociatedMerchantId == merchant.Id ||
                                            contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                                .PredefinedPlatformAccountIds[0],
            PlatformRole.Inventory_Operator => contact.AssociatedMerchantId == merchant.Id ||
                                               contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                                   .PredefinedPlatformAccountIds[0],
            PlatformRole.Marketing_Admin => contact.AssociatedMerchantId == merchant.Id ||
                                            contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                                .PredefinedPlatformAccountIds[0],
            PlatformRole.Marketing_Operator => contact.AssociatedMerchantId == merchant.Id ||
                                               contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                                   .PredefinedPlatformAccountIds[0],
            PlatformRole.Customer_Admin => contact.AssociatedMerchantId == merchant.Id ||
                                           contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                               .PredefinedPlatformAccountIds[0],
            PlatformRole.Customer_Operator => contact.AssociatedMerchantId == merchant.Id ||
                                              contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                                  .PredefinedPlatformAccountIds[0],
            PlatformRole.Sales_Admin => contact.AssociatedMerchantId == merchant.Id ||
                                        contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                            .PredefinedPlatformAccountIds[0],
            PlatformRole.Sales_Operator => contact.AssociatedMerchantId == merchant.Id ||
                                           contact.OwnerMerchantId == OeCoreConfig.Presets.Platform
                                               .PredefinedPlatformAccountIds[0],
            PlatformRole.TORROZO_Support => true, // Platform staff can access any merchant
            PlatformRole.TORROZO_Admin => true,
            PlatformRole.TORROZO_Admin_Global => true,
            _ => false
        });
    }

    /// <summary>
    /// Creates credentials with lockout enabled and flags and counters cleared, and returns the
    /// contact id as a string rather than an id of the new record. How a contact that already has
    /// credentials is handled rests with the repository's CreateAsync.
    /// </summary>
    public async Task<string> CreateUserAsync(Contact contact, string password, Merchant ownerMerchant)
    {
        var authCredentials = new AuthCredentials
        {
            ContactId = contact.Id,
            PasswordHash = _passwordHasher.HashPassword(contact, password),
            SecurityStamp = Guid.NewGuid().ToString(),
            EmailConfirmed = false,
            PhoneNumberConfirmed = false,
            TwoFactorEnabled = false,
            LockoutEnabled = true,
            AccessFailedCount = 0,
            RequiresPasswordChange = false
        };

        // Nothing here issues tokens or records a login; the first login goes through
        // AuthenticateAsync.
        await _authCredentialsRepo.CreateAsync(authCredentials);
        return contact.Id.ToString();
    }

    /// <summary>
    /// Unlock a locked account
    /// </summary>
    public async Task<bool> UnlockAccountAsync(string email)
    {
        // Looks the contact up by email only, whereas AuthenticateAsync also accepts a username.
        _platformAppConfig.LogInformation($"[UnlockAccount] Starting unlock for email: {email}");
        var contact = await _contactService.GetContactByEmailAsync(email);
        if (contact == null)
        {
            _platformAppConfig.LogWarning($"[UnlockAccount] Contact not found for email: {email}");
            return false;
        }

        _platformAppConfig.LogInformation($"[UnlockAccount] Found contact ID: {contact.Id}");
        var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contact.Id);
        if (authCredentials == null)
        {
            _platformAppConfig.LogWarning(
                $"[UnlockAccount] No auth credentials found for contact ID: {contact.Id}");
            return false;
        }

        var beforeState =
            $"Before unlock - LockoutEnabled: {authCredentials.LockoutEnabled}, LockoutEndUtc: {authCredentials.LockoutEndUtc}, AccessFailedCount: {authCredentials.AccessFailedCount}";
        _platformAppConfig.LogInformation($"[UnlockAccount] {beforeState}");
        // The bool result comes solely from the repository; the re-read below only logs the stored
        // state and has no effect on the return value.
        var unlocked = await _authCredentialsRepo.UnlockAccountAsync(authCredentials.Id);
        if (unlocked)
        {
            _platformAppConfig.LogInformation("[UnlockAccount] Account successfully unlocked");
            var afterAuthCredentials = await _authCredentialsRepo.GetByContactIdAsync(contact.Id);
            var afterState =
                $"Verification - LockoutEnabled: {afterAuthCredentials?.LockoutEnabled}, LockoutEndUtc: {afterAuthCredentials?.LockoutEndUtc}, AccessFailedCount: {afterAuthCredentials?.AccessFailedCount}";
            _platformAppConfig.LogInformation($"[UnlockAccount] {afterState}");
        }
        else
        {
            _platformAppConfig.LogWarning(
                "[UnlockAccount] Failed to unlock account - no documents modified");
        }

        return unlocked;
    }

    public async Task<bool> UpdatePasswordAsync(string contactId, string newPassword)
    {
        // Returns false with nothing saved if either the credentials or the contact is missing;
        // the contact serves only as the hasher's user argument.
        var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(new DbObjectId(contactId));
        if (authCredentials == null)
            return false;

        // get the current contact to hash new password
        var contact = await _contactService.GetContactAsync(new DbObjectId(contactId));
        if (contact == null)
            return false;

        authCredentials.PasswordHash = _passwordHasher.HashPassword(contact, newPassword);
        // Each password change writes a new security stamp and change time and clears
        // RequiresPasswordChange, so a forced change is satisfied by this call.
        authCredentials.SecurityStamp = Guid.NewGuid().ToString();
        authCredentials.PasswordLastChangedUtc = DateTime.UtcNow;
        authCredentials.RequiresPasswordChange = false;

        await _authCredentialsRepo.UpdateAsync(authCredentials);
        return true;
    }
    #endregion

    #region Legacy Token Generation Methods (for migrated services)

    /// <summary>
    /// Generate a JWT token with custom claims (used by Server Management migration)
    /// </summary>
    public static string GenerateCustomJwtToken(Dictionary<string, object> claims, IConfiguration configuration)
    {
        // Signs arbitrary claims with HS256 and no issuer or audience. Each value becomes a string
        // claim through ToString(), and a null value becomes an empty string.
        var tokenHandler = new JwtSecurityTokenHandler();
        // A missing key raises InvalidOperationException, which here reaches the caller, unlike in
        // the validator below.
        var jwtSecret = configuration["TorroZo:Auth:JwtSecret"] ??
                        throw new InvalidOperationException("JWT secret is not configured");
        var key = Encoding.UTF8.GetBytes(jwtSecret);

        var tokenClaims = claims.Select(kvp => new Claim(kvp.Key, kvp.Value?.ToString() ?? "")).ToList();

        // An exp entry, if present, is read as Unix seconds through Convert.ToInt64, which accepts
        // numeric values and numeric strings; other values throw. Without it the token lasts one
        // hour. The exp entry is also added as an ordinary claim above.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(tokenClaims),
            Expires = claims.ContainsKey("exp")
                ? DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(claims["exp"])).UtcDateTime
                : DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256)
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        return tokenHandler.WriteToken(token);
    }

    /// <summary>
    /// Validate a custom JWT token and return claims
    /// </summary>
    public static Dictionary<string, object>? ValidateCustomJwtToken(string token, IConfiguration configuration)
    {
        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var jwtSecret = configuration["TorroZo:Auth:JwtSecret"] ??
                            throw new InvalidOperationException("JWT secret is not configured");
            var key = Encoding.UTF8.GetBytes(jwtSecret);

            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(key),
                ValidateIssuer = false,
                ValidateAudience = false,
                ClockSkew = TimeSpan.Zero
            };

            // Checks the signature and, by the library default, the lifetime with zero clock skew,
            // so a token fails the moment exp passes; issuer and audience are not checked.
            tokenHandler.ValidateToken(token, validationParameters, out SecurityToken validatedToken);

            // The cast relies on JwtSecurityTokenHandler producing a JwtSecurityToken for a
            // validated compact JWT.
            var jwtToken = (JwtSecurityToken)validatedToken;
            var claims = new Dictionary<string, object>();

            foreach (var claim in jwtToken.Claims)
            {
                // Keys are the raw JWT claim names, with registered claims such as exp alongside
                // the custom ones; a repeated name keeps only its last value, and every value is a
                // string.
                claims[claim.Type] = claim.Value;
            }

            return claims;
        }
        catch
        {
            // Every failure, including a missing secret, a bad signature or an expired token,
            // becomes null, so callers cannot tell the reason apart.
            return null; // Token validation failed
        }
    }

    #endregion
}
