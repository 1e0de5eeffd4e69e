/*
 * Checks contact passwords against stored credential records and issues signed one-hour JWT access
 * tokens with 30-day refresh tokens. It also handles lockout, unlock and password changes. A login
 * in AuthenticateAsync runs in this order: contact lookup, credential lookup (or a one-time
 * migration from the legacy user store when no record exists), lockout check, password check, an
 * optional merchant membership check and a two-factor gate. Only after all of these does it record
 * the login and build tokens. When two-factor is on, the first call throws, and the caller must
 * finish with AuthenticateWithTotpAsync using the contact_id the exception carries. Two static
 * helpers sign and validate free-form tokens straight from IConfiguration, apart from the
 * instance's own state.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Services.Platform.Old.Accounts;
using TorroZo.Services.Platform.Security;

namespace TorroZo.Services.Platform.Accounts;

/// <summary>
/// Keeps only its injected collaborators as fields. All account state lives in the AuthCredentials
/// records that each call loads from the repository and writes back to it.
/// </summary>
public class NativeAuthService : IOEliteService
{
    private AuthCredentialsRepository authCredentialsRepository;
    private ContactService contactService;
    private LegacyUserService legacyUserService;
    private PermissionService permissionService;
    /// <summary>
    /// ValidatePassword checks stored hashes with this same hasher instance. So every place that
    /// writes PasswordHash uses it too: CreateUserAsync, UpdatePasswordAsync and the legacy
    /// migration.
    /// </summary>
    private readonly PasswordHasher<Contact> _passwordHasher = new();
    private TotpMfaService totpMfaService;
    /// <summary>
    /// Supplies the logging calls used throughout and the AuthenticationConfig section, whose
    /// JwtSecret and Issuer the token builders read.
    /// </summary>
    public PlatformAppConfig platformAppConfig { get; private set; }


    /// <summary>
    /// The repository holds credential records. The contact service finds contacts by email,
    /// username or id. The legacy service verifies first-time logins. The permission service feeds
    /// the perm_hash claim, and the TOTP service checks second-factor codes.
    /// </summary>
    public NativeAuthService(PlatformAppConfig platformAppConfig, AuthCredentialsRepository authCredentialsRepository,
        ContactService contactService, LegacyUserService legacyUserService, PermissionService permissionService,
        TotpMfaService totpMfaService, IMemoryCache cache)
    {
        this.authCredentialsRepository = authCredentialsRepository;
        this.contactService = contactService;
        this.legacyUserService = legacyUserService;
        this.permissionService = permissionService;
        this.totpMfaService = totpMfaService;
        this.platformAppConfig = platformAppConfig;
    }

    #region Main Authentication Methods

    /// <summary>
    /// Returns null when input is blank, the contact is unknown or the legacy migration fails. It
    /// throws UnauthorizedAccessException for lockout, a wrong password or a failed merchant check,
    /// and TwoFactorRequiredException when a second factor is needed, so callers must handle both
    /// null and these exceptions. Lockout is tested before the password, so a locked account gets
    /// no password verification and no further failed-attempt count.
    /// </summary>
    public async Task<AuthTokenResponse> AuthenticateAsync(string emailOrUsername, string password,
        Merchant? ownerMerchant = null, List<PlatformRole>? operatingPlatformRoles = null)
    {
        // Whitespace-only input counts as empty, so a password of three spaces is rejected here
        // before any lookup is made.
        if (string.IsNullOrWhiteSpace(emailOrUsername) || string.IsNullOrWhiteSpace(password))
        {
            platformAppConfig.LogWarning("AuthenticationConfig failed: empty email/username or password");
            return null;
        }

        platformAppConfig.LogInformation($"Looking for contact with email/username: {emailOrUsername}");
        var contact = await contactService.GetContactByEmailOrUsernameAsync(emailOrUsername);
        if (contact == null)
        {
            platformAppConfig.LogWarning($"Contact not found for email/username: {emailOrUsername}");
            return null;
        }
        platformAppConfig.LogInformation($"Found contact: {contact.Id}, email: {contact.PrimaryEmail}");


        // Get auth credentials for the contact using the enhanced authentication repository
        var authCredentials = await authCredentialsRepository.GetByContactIdAsync(contact.Id);
        // No credential record means the contact has no native login yet. The legacy store is then
        // asked to verify the same email/username and password, and on success a native record is
        // created from the legacy data.
        if (authCredentials == null)
        {
            return await AttemptLegacyUserMigration(emailOrUsername, password, contact, ownerMerchant,
                operatingPlatformRoles);
        }

        // Check if account is locked out
        if (IsAccountLockedOut(authCredentials))
        {
            // Value cannot be null here because IsAccountLockedOut already required HasValue.
            // Example: a lockout ending 10.2 minutes from now gives Math.Ceiling of 11. The
            // message then says 11 minute(s), and Data carries the same 11 next to the exact end
            // time.
            var lockoutEnd = authCredentials.LockoutEndUtc.Value;
            var minutesRemaining = (lockoutEnd - DateTime.UtcNow).TotalMinutes;
            var error =
                new UnauthorizedAccessException(
                    $"Account is locked due to too many failed login attempts. Please try again in {Math.Ceiling(minutesRemaining)} minute(s).");
            error.Data["lockout_end"] = authCredentials.LockoutEndUtc.Value;
            error.Data["minutes_remaining"] = Math.Ceiling(minutesRemaining);
            throw error;
        }

        // Validate password
        if (!ValidatePassword(contact, authCredentials.PasswordHash, password))
        {
            // The repository is told of the failure first, and then the local AccessFailedCount is
            // raised by one, so the numbers below include this attempt. Example: a count of 2
            // before this call becomes 3, leaving 5 - 3 = 2 attempts. A count of 4 becomes 5,
            // which selects the locked message and sets is_locked to true.
            await RecordFailedLoginAttempt(authCredentials);
            var remainingAttempts = 5 - (authCredentials.AccessFailedCount);
            var ex = new UnauthorizedAccessException(
                authCredentials.AccessFailedCount >= 5
                    ? "Account has been locked due to too many failed login attempts. Please try again in 30 minutes."
                    : $"Invalid username or password. You have {remainingAttempts} attempt(s) remaining before your account is locked.");
            // These Data entries let a caller show attempt counts without parsing the message. All
            // three are derived from the count already raised for this attempt.
            ex.Data["failed_attempts"] = authCredentials.AccessFailedCount;
            ex.Data["remaining_attempts"] = remainingAttempts;
            ex.Data["is_locked"] = authCredentials.AccessFailedCount >= 5;
            throw ex;
        }

        // Check if contact belongs to the specified merchant (if merchant context is provided)
        if (ownerMerchant?.Id.IsNotNullOrEmpty() == true
            && operatingPlatformRoles?.Count > 0
            && !ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles ?? new List<PlatformRole>()))
            throw new UnauthorizedAccessException("Contact not member of the merchant");

        // The password and merchant checks have passed, but nothing is recorded and no token is
        // issued yet. Data carries contact_id, plus merchant_id (null without a merchant), so the
        // caller can later call AuthenticateWithTotpAsync with that id and the user's code.
        if (authCredentials.TwoFactorEnabled)
        {
            platformAppConfig.LogInformation($"2FA is enabled for contact {contact.Id}, awaiting TOTP validation");

            // Create exception with required data
            var ex2FA = new TwoFactorRequiredException("Two-factor authentication is required")
            {
                Data =
                {
                    ["contact_id"] = contact.Id.ToString(), ["merchant_id"] = ownerMerchant?.Id.ToString(),
                    ["requires_2fa"] = true
                }
            };

            throw ex2FA;
        }

        // RecordSuccessfulLoginAsync updates the stored record directly, so the local copy is now
        // stale. Reloading it means StoreRefreshToken, which hands the whole object to
        // UpdateAsync, starts from the values the store now holds rather than the ones read before
        // the login was recorded.
        await RecordSuccessfulLogin(authCredentials);
        authCredentials = (await authCredentialsRepository.GetByContactIdAsync(contact.Id))!;

        // Generate JWT token and store refresh token
        var tokenResponse = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);
        await StoreRefreshToken(authCredentials, tokenResponse.RefreshToken);
        return tokenResponse;
    }


    /// <summary>
    /// Completes a login that AuthenticateAsync ended with TwoFactorRequiredException. The
    /// contactId comes from that exception's Data and the code from the user. Returns null when the
    /// contact is missing or two-factor is off for it, and throws UnauthorizedAccessException when
    /// the code is rejected or merchant membership fails. Otherwise it records the login and
    /// returns tokens the same way the password path does.
    /// </summary>
    public async Task<AuthTokenResponse> AuthenticateWithTotpAsync(DbObjectId contactId, string totpCode,
        Merchant? ownerMerchant = null, List<PlatformRole>? operatingPlatformRoles = null)
    {
        // Get contact
        var contact = await contactService.GetContactAsync(contactId);
        if (contact == null)
        {
            platformAppConfig.LogWarning($"Contact not found for 2FA completion: {contactId}");
            return null;
        }

        // Get auth credentials
        var authCredentials = await authCredentialsRepository.GetByContactIdAsync(contactId);
        // A missing record and a record with two-factor turned off are treated alike. So this path
        // never yields tokens for an account that has no second factor.
        if (authCredentials == null || !authCredentials.TwoFactorEnabled)
        {
            platformAppConfig.LogWarning($"2FA not enabled for contact {contactId}");
            return null;
        }

        // Validate TOTP code
        var validationResult = await totpMfaService.ValidateTotpAsync(contactId, totpCode);
        if (!validationResult.IsValid)
        {
            platformAppConfig.LogWarning($"Invalid TOTP code for contact {contactId}: {validationResult.Error}");
            // The service's own error text is passed through when present. A null Error falls back
            // to the generic message.
            throw new UnauthorizedAccessException(validationResult.Error ?? "Invalid authentication code");
        }

        // Check merchant access if specified
        if (ownerMerchant?.Id.IsNotNullOrEmpty() == true
            && operatingPlatformRoles?.Count > 0
            && !ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles ?? new List<PlatformRole>()))
            throw new UnauthorizedAccessException("Contact not member of the merchant");

        // Success! Record login and generate tokens
        await RecordSuccessfulLogin(authCredentials);
        // Reloaded for the same reason as in AuthenticateAsync: the successful-login update went
        // straight to the store and not to this object.
        authCredentials = (await authCredentialsRepository.GetByContactIdAsync(contactId))!;

        platformAppConfig.LogInformation($"2FA authentication successful for contact {contactId} using {validationResult.Method}");

        var tokenResponse = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);
        await StoreRefreshToken(authCredentials, tokenResponse.RefreshToken);
        return tokenResponse;
    }

    /// <summary>
    /// Generates JWT tokens for a contact with assigned platform roles.
    ///
    /// The generated JWT token includes:
    /// - a role claim for each PlatformRole enum name
    /// - "perm_hash" claim: SHA-256 hash of sorted permission IDs for change detection
    /// - Standard claims: user ID, email, name, merchant ID, etc.
    /// </summary>
    /// <param name="contact">The contact to generate tokens for</param>
    /// <param name="platformRoles">List of platform roles to embed in the JWT token</param>
    /// <param name="merchant">The merchant context (optional for platform-level contacts)</param>
    /// <returns>Authentication token response with JWT access token and refresh token</returns>
    public AuthTokenResponse GenerateTokensForContact(Contact contact, List<PlatformRole> platformRoles,
        Merchant? merchant)
        => GenerateJwtToken(contact, platformRoles, merchant);

    /// <summary>
    /// Generates JWT tokens for impersonation with full platform context.
    /// This includes merchant information and a permission hash for scoped operations.
    /// </summary>
    /// <param name="contact">The contact to generate tokens for</param>
    /// <param name="platformRoles">List of platform roles for the impersonated user</param>
    /// <param name="merchant">The merchant context for scoped permissions</param>
    /// <param name="impersonatedBy">The original user ID performing the impersonation</param>
    /// <returns>Authentication token response with impersonation JWT token</returns>
    public AuthTokenResponse GenerateImpersonationTokensForContact(Contact contact, List<PlatformRole> platformRoles,
        Merchant? merchant, string impersonatedBy)
        => GenerateImpersonationJwtToken(contact, platformRoles, merchant, impersonatedBy);

    #endregion

    #region Authentication Helper Methods

    /// <summary>
    /// An empty stored hash or an empty password fails without calling the hasher.
    /// SuccessRehashNeeded counts as a match, meaning the password is right. The stored hash is
    /// left unchanged here in that case.
    /// </summary>
    private bool ValidatePassword(Contact contact, string storedHash, string password)
    {
        if (string.IsNullOrEmpty(storedHash) || string.IsNullOrEmpty(password))
            return false;

        var result = _passwordHasher.VerifyHashedPassword(contact, storedHash, password);
        return result == PasswordVerificationResult.Success || result == PasswordVerificationResult.SuccessRehashNeeded;
    }

    /// <summary>
    /// Returns null when the legacy store rejects the login, and AuthenticateAsync passes that null
    /// straight to its caller. On success the password just typed is hashed with the current
    /// hasher. From the next login the contact has a credential record and takes the main path
    /// instead of this one.
    /// </summary>
    private async Task<AuthTokenResponse?> AttemptLegacyUserMigration(string emailOrUsername, string password,
        Contact contact, Merchant? ownerMerchant, List<PlatformRole>? operatingPlatformRoles)
    {
        var legacyUser = await legacyUserService.AuthenticateLegacyUserAsync(emailOrUsername, password);
        if (legacyUser == null)
            return null;

        // The lockout flag, two-factor flag and failed count are copied from the legacy user.
        // LockoutEndUtc becomes null when the legacy value is DateTime.MinValue, which
        // IsAccountLockedOut then treats as not locked. LoginCount starts at 1 and LastLoginUtc at
        // now because this call is itself a login.
        var authCredentials = new AuthCredentials()
        {
            ContactId = contact.Id,
            PasswordHash = _passwordHasher.HashPassword(contact, password),
            SecurityStamp = Guid.NewGuid().ToString(),
            EmailConfirmed = legacyUser.EmailConfirmed,
            PhoneNumberConfirmed = legacyUser.PhoneNumberConfirmed,
            TwoFactorEnabled = legacyUser.TwoFactorEnabled,
            LockoutEnabled = legacyUser.LockoutEnabled,
            LockoutEndUtc = legacyUser.LockoutEndDateUtc == DateTime.MinValue ? null : legacyUser.LockoutEndDateUtc,
            AccessFailedCount = legacyUser.AccessFailedCount,
            LastLoginUtc = DateTime.UtcNow,
            LoginCount = 1
        };

        // The record is saved before the merchant and two-factor checks, so it exists even when
        // one of them throws. The next attempt then finds it and takes the main path, including
        // its lockout and password checks.
        await authCredentialsRepository.CreateAsync(authCredentials);

        if (ownerMerchant?.Id.IsNotNullOrEmpty() == true
            && operatingPlatformRoles?.Count > 0
            && !ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles ?? new List<PlatformRole>()))
            throw new UnauthorizedAccessException("Contact not member of the merchant");

        // The same two-factor gate as the main path. When the copied legacy flag is on, tokens
        // wait for AuthenticateWithTotpAsync.
        if (authCredentials.TwoFactorEnabled)
        {
            platformAppConfig.LogInformation($"2FA is enabled for contact {contact.Id}, awaiting TOTP validation");
            throw new TwoFactorRequiredException("Two-factor authentication is required")
            {
                Data =
                {
                    ["contact_id"] = contact.Id.ToString(), ["merchant_id"] = ownerMerchant?.Id.ToString(),
                    ["requires_2fa"] = true
                }
            };
        }

        // No successful-login call is made here, because this login is already counted in the new
        // record's LoginCount and LastLoginUtc.
        var tokenResponse = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);
        await StoreRefreshToken(authCredentials, tokenResponse.RefreshToken);
        return tokenResponse;
    }

    /// <summary>
    /// Builds a one-hour HMAC-SHA256 token in layers. Identity and merchant claims are always
    /// added. Per-role ClaimTypes.Role claims and perm_hash are added only when roles are given,
    /// and an owner-merchant claim only when a merchant with an Id is given. The combined torrozo
    /// JSON claim is always added. When roles are given, user_type, a JSON roles array and one
    /// plain role claim follow. With null or empty roles, the token carries identity, merchant and
    /// torrozo claims only.
    /// </summary>
    private AuthTokenResponse GenerateJwtToken(Contact contact, List<PlatformRole>? operatingPlatformRoles,
        Merchant? ownerMerchant)
    {
        var tokenHandler = new JwtSecurityTokenHandler();
        // GetJwtSecret throws when no secret is configured, so the call fails before any claim is
        // built. The signing key is the secret's UTF-8 bytes.
        var key = Encoding.UTF8.GetBytes(GetJwtSecret());

        var email = contact.PrimaryEmail ?? "";
        var name = $"{contact.FirstName} {contact.LastName}".Trim();
        // The owner merchant wins over the associated merchant, and with neither set,
        // DbObjectId.Empty is written. Example: a contact with only AssociatedMerchantId set gets
        // that id in torrozo:merchant_id.
        var merchantId = contact.OwnerMerchantId.IsNotNullOrEmpty()
            ? contact.OwnerMerchantId
            : (contact.AssociatedMerchantId ?? DbObjectId.Empty);

        // NameIdentifier and torrozo:user_id both carry the contact id. Name is the first and last
        // name trimmed, so a contact with only a first name gets no trailing space.
        var claims = new List<Claim>()
        {
            new(ClaimTypes.NameIdentifier, contact.Id.ToString()), new(ClaimTypes.Email, email), new(ClaimTypes.Name, name),
            new("torrozo:user_id", contact.Id.ToString()), new("torrozo:merchant_id", merchantId.ToString())
        };

        // Roles calculation to support combined claim generation
        var roles = new List<string>();
        if (operatingPlatformRoles is { Count: > 0 })
        {
            foreach (var role in operatingPlatformRoles)
            {
                // roles collects the plain enum names, in the order given, for the combined
                // torrozo claim below.
                roles.Add(role.ToString());
                // Add role claims
                claims.Add(new Claim(ClaimTypes.Role, role.ToString()));
            }

            // Calculate and add permission hash for change detection
            var highestRole = operatingPlatformRoles.OrderByDescending(r => (int)r).First();
            var permissionHash = GetPermissionHashForUser(contact.Id, highestRole);
            // When the permission lookup fails, GetPermissionHashForUser returns an empty string,
            // so the claim is still present but empty.
            claims.Add(new Claim("perm_hash", permissionHash));
        }

        // ownerMerchant is the merchant given to the login, which is separate from
        // torrozo:merchant_id above; that claim comes from the contact's own fields.
        if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty())
            claims.Add(new Claim("torrozo:owner_merchant_id", ownerMerchant.Id.ToString()));

        // Add combined claims for cleaner authorization checks
        var combinedClaim = new ContactClaimsApi
            (contact.Id.ToString(), "", roles.ToArray(), Array.Empty<string>(), Array.Empty<string>());

        // The combined claim is ContactClaimsApi serialised to JSON, built from the contact id, an
        // empty string, the enum role names and two empty arrays. It is added even without roles
        // and then carries an empty roles array.
        claims.Add(new Claim("torrozo", JsonSerializer.Serialize(combinedClaim)));

        // Add role-based claims for fine-grained access control
        if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0)
        {
            // Determine user type based on associations
            string? userType = "customer";
            // roleList gathers lower-case role strings, and their mapping depends on which of
            // three user types the contact falls into. Repeats are dropped afterwards, and the
            // first remaining string becomes the single role claim.
            List<string> roleList = new();

            // Check if user belongs to Torrozo merchant (user_type = "staff")
            if (contact.AssociatedMerchantId == OeCoreConfig.Presets.Platform.PredefinedPlatformAccountIds[0])
            {
                // Staff means the contact's associated merchant equals the first predefined
                // platform account id. This test comes first, so such a contact counts as staff
                // even though its associated merchant is also non-empty.
                userType = "staff";
                // Map Torrozo platform roles to claim strings
                // For staff, add multiple role identifiers for better compatibility
                foreach (var role in operatingPlatformRoles)
                {
                    // Platform roles can add several strings each; GlobalSuperAdmin, for example,
                    // adds global_admin, admin and super_admin. Any role without a case here adds
                    // support and torrozo_support. Example: [TorroZoAdmin, GlobalSuperAdmin] gives
                    // admin, super_admin, global_admin after repeats are dropped, so the role
                    // claim is admin.
                    switch (role)
                    {
                        case PlatformRole.CustomerContact:
                            roleList.AddRange(["customer_contact"]);
                            break;
                        case PlatformRole.GlobalSuperAdmin:
                            roleList.AddRange(["global_admin", "admin", "super_admin"]);
                            break;
                        case PlatformRole.TorroZoAdmin:
                            roleList.AddRange(["admin", "super_admin"]);
                            break;
                        case PlatformRole.TorroZoSupport:
                            roleList.AddRange(["support", "torrozo_support"]);
                            break;
                        case PlatformRole.MerchantFinanceAdmin:
                            roleList.AddRange(["finance_admin"]);
                            break;
                        case PlatformRole.MerchantFinanceOperator:
                            roleList.AddRange(["finance_operator"]);
                            break;
                        case PlatformRole.MerchantWebsiteAdmin:
                            roleList.AddRange(["website_admin"]);
                            break;
                        case PlatformRole.MerchantWebsiteOperator:
                            roleList.AddRange(["website_operator"]);
                            break;
                        case PlatformRole.MerchantInventoryAdmin:
                            roleList.AddRange(["inventory_admin"]);
                            break;
                        case PlatformRole.MerchantInventoryOperator:
                            roleList.AddRange(["inventory_operator"]);
                            break;
                        case PlatformRole.MerchantMarketingAdmin:
                            roleList.AddRange(["marketing_admin"]);
                            break;
                        case PlatformRole.MerchantMarketingOperator:
                            roleList.AddRange(["marketing_operator"]);
                            break;
                        case PlatformRole.MerchantCustomerAdmin:
                            roleList.AddRange(["customer_admin"]);
                            break;
                        case PlatformRole.MerchantCustomerOperator:
                            roleList.AddRange(["customer_operator"]);
                            break;
                        case PlatformRole.MerchantSalesAdmin:
                            roleList.AddRange(["sales_admin"]);
                            break;
                        case PlatformRole.MerchantSalesOperator:
                            roleList.AddRange(["sales_operator"]);
                            break;
                        default:
                            roleList.AddRange(["support", "torrozo_support"]);
                            break;
                    }
                }
            }
            // Check if user belongs to a merchant (user_type = "merchant")
            else if (contact.AssociatedMerchantId.IsNotNullOrEmpty())
            {
                // Any other non-empty associated merchant makes the contact merchant staff. Roles
                // without a case here, including the platform staff roles, become merchant_staff.
                userType = "merchant";
                // Map merchant roles to claim strings
                foreach (var role in operatingPlatformRoles)
                {
                    switch (role)
                    {
                        case PlatformRole.CustomerContact:
                            roleList.AddRange(["customer_contact"]);
                            break;
                        case PlatformRole.MerchantOwner:
                            roleList.AddRange(["merchant_owner", "admin"]);
                            break;
                        case PlatformRole.MerchantAdmin:
                            roleList.AddRange(["merchant_admin"]);
                            break;
                        case PlatformRole.MerchantFinanceAdmin:
                            roleList.AddRange(["finance_admin"]);
                            break;
                        case PlatformRole.MerchantFinanceOperator:
                            roleList.AddRange(["finance_operator"]);
                            break;
                        case PlatformRole.MerchantWebsiteAdmin:
                            roleList.AddRange(["website_admin"]);
                            break;
                        case PlatformRole.MerchantWebsiteOperator:
                            roleList.AddRange(["website_operator"]);
                            break;
                        case PlatformRole.MerchantInventoryAdmin:
                            roleList.AddRange(["inventory_admin"]);
                            break;
                        case PlatformRole.MerchantInventoryOperator:
                            roleList.AddRange(["inventory_operator"]);
                            break;
                        case PlatformRole.MerchantMarketingAdmin:
                            roleList.AddRange(["marketing_admin"]);
                            break;
                        case PlatformRole.MerchantMarketingOperator:
                            roleList.AddRange(["marketing_operator"]);
                            break;
                        case PlatformRole.MerchantCustomerAdmin:
                            roleList.AddRange(["customer_admin"]);
                            break;
                        case PlatformRole.MerchantCustomerOperator:
                            roleList.AddRange(["customer_operator"]);
                            break;
                        case PlatformRole.MerchantSalesAdmin:
                            roleList.AddRange(["sales_admin"]);
                            break;
                        case PlatformRole.MerchantSalesOperator:
                            roleList.AddRange(["sales_operator"]);
                            break;
                        default:
                            roleList.AddRange(["merchant_staff"]);
                            break;
                    }
                }
            }
            else
            {
                // Default to customer
                userType = "customer";
                // Reached only when the contact has no associated merchant. The table matches the
                // merchant branch except that roles without a case become customer_contact.
                foreach (var role in operatingPlatformRoles)
                {
                    switch (role)
                    {
                        case PlatformRole.CustomerContact:
                            roleList.AddRange(["customer_contact"]);
                            break;
                        case PlatformRole.MerchantOwner:
                            roleList.AddRange(["merchant_owner", "admin"]);
                            break;
                        case PlatformRole.MerchantAdmin:
                            roleList.AddRange(["merchant_admin"]);
                            break;
                        case PlatformRole.MerchantFinanceAdmin:
                            roleList.AddRange(["finance_admin"]);
                            break;
                        case PlatformRole.MerchantFinanceOperator:
                            roleList.AddRange(["finance_operator"]);
                            break;
                        case PlatformRole.MerchantWebsiteAdmin:
                            roleList.AddRange(["website_admin"]);
                            break;
                        case PlatformRole.MerchantWebsiteOperator:
                            roleList.AddRange(["website_operator"]);
                            break;
                        case PlatformRole.MerchantInventoryAdmin:
                            roleList.AddRange(["inventory_admin"]);
                            break;
                        case PlatformRole.MerchantInventoryOperator:
                            roleList.AddRange(["inventory_operator"]);
                            break;
                        case PlatformRole.MerchantMarketingAdmin:
                            roleList.AddRange(["marketing_admin"]);
                            break;
                        case PlatformRole.MerchantMarketingOperator:
                            roleList.AddRange(["marketing_operator"]);
                            break;
                        case PlatformRole.MerchantCustomerAdmin:
                            roleList.AddRange(["customer_admin"]);
                            break;
                        case PlatformRole.MerchantCustomerOperator:
                            roleList.AddRange(["customer_operator"]);
                            break;
                        case PlatformRole.MerchantSalesAdmin:
                            roleList.AddRange(["sales_admin"]);
                            break;
                        case PlatformRole.MerchantSalesOperator:
                            roleList.AddRange(["sales_operator"]);
                            break;
                        default:
                            roleList.AddRange(["customer_contact"]);
                            break;
                    }
                }
            }

            // Remove duplicates
            roleList = roleList.Distinct().ToList();

            // Add user_type claim
            claims.Add(new Claim("torrozo:user_type", userType));

            // Add roles claim as JSON array
            claims.Add(new Claim("torrozo:roles", JsonSerializer.Serialize(roleList.ToArray())));

            // Add individual role claims for direct .User.IsInRole() checks
            // This allows ASP.NET Core authorization to work with string role names
            if (roleList.Any())
            {
                // Add the primary role as a standard "role" claim
                claims.Add(new Claim("role", roleList.First()));
            }
        }

        // The expiry is one hour from now, which matches ExpiresIn = 3600 below. The issuer falls
        // back to torrozo-platform when none is configured, while the audience is always
        // torrozo-platform.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Expires = DateTime.UtcNow.AddHours(1),
            Issuer = platformAppConfig.AuthenticationConfig?.Issuer ?? "torrozo-platform",
            Audience = "torrozo-platform",
            SigningCredentials =
                new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
        };

        // CreateToken builds the signed token object, and WriteToken serialises it to the compact
        // header.payload.signature string returned as AccessToken.
        var token = tokenHandler.CreateToken(tokenDescriptor);
        var tokenString = tokenHandler.WriteToken(token);

        // Generate refresh token
        var refreshToken = GenerateRefreshToken();

        // The refresh token is returned but not saved here. AuthenticateAsync,
        // AuthenticateWithTotpAsync and the migration path save it with StoreRefreshToken. Callers
        // of GenerateTokensForContact must save it themselves for ValidateRefreshTokenAsync to
        // find it. CreatedOnUtc is read after signing, so it can trail the token's issue time
        // slightly.
        return new AuthTokenResponse
        {
            AccessToken = tokenString,
            RefreshToken = refreshToken,
            TokenType = "Bearer",
            ExpiresIn = 3600, // 1 hour
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Has the same structure, signing, lifetime, issuer and audience as GenerateJwtToken, with two
    /// differences. It adds a torrozo:impersonated_by claim holding the given string. It also maps
    /// every role with the merchant table and sets user_type to merchant, whatever the contact's
    /// own associations. The refresh token it returns is not stored here either.
    /// </summary>
    private AuthTokenResponse GenerateImpersonationJwtToken(Contact contact, List<PlatformRole>? operatingPlatformRoles,
        Merchant? ownerMerchant, string impersonatedBy)
    {
        var tokenHandler = new JwtSecurityTokenHandler();
        var key = Encoding.UTF8.GetBytes(GetJwtSecret());

        var email = contact.PrimaryEmail ?? "";
        var name = $"{contact.FirstName} {contact.LastName}".Trim();
        var merchantId = contact.OwnerMerchantId.IsNotNullOrEmpty()
            ? contact.OwnerMerchantId
            : (contact.AssociatedMerchantId ?? DbObjectId.Empty);

        // Add impersonation-specific claims
        var claims = new List<Claim>()
        {
            new(ClaimTypes.NameIdentifier, contact.Id.ToString()), new(ClaimTypes.Email, email), new(ClaimTypes.Name, name),
            new("torrozo:user_id", contact.Id.ToString()), new("torrozo:merchant_id", merchantId.ToString()),
            new("torrozo:impersonated_by", impersonatedBy) // Track who is impersonating
        };

        // Roles calculation for impersonation
        var roles = new List<string>();
        // perm_hash is computed for the impersonated contact and its highest role, not for the
        // user who is impersonating.
        if (operatingPlatformRoles is { Count: > 0 })
        {
            foreach (var role in operatingPlatformRoles)
            {
                roles.Add(role.ToString());
                // Add role claims
                claims.Add(new Claim(ClaimTypes.Role, role.ToString()));
            }

            // Calculate and add permission hash for change detection
            var highestRole = operatingPlatformRoles.OrderByDescending(r => (int)r).First();
            var permissionHash = GetPermissionHashForUser(contact.Id, highestRole);
            claims.Add(new Claim("perm_hash", permissionHash));
        }

        if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty())
            claims.Add(new Claim("torrozo:owner_merchant_id", ownerMerchant.Id.ToString()));

        // Add combined claims for cleaner authorization checks
        var combinedClaim = new ContactClaimsApi
            (contact.Id.ToString(), "", roles.ToArray(), Array.Empty<string>(), Array.Empty<string>());

        claims.Add(new Claim("torrozo", JsonSerializer.Serialize(combinedClaim)));

        // Add role-based claims for fine-grained access control
        if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0)
        {
            // For impersonation, always set as merchant type since we're impersonating within a merchant context
            string userType = "merchant";
            // No branch on the contact here. CustomerContact and the platform staff roles have no
            // case, so they become merchant_staff. Example: [MerchantOwner, TorroZoSupport] yields
            // merchant_owner, admin, merchant_staff, and the role claim is merchant_owner.
            var roleList = new List<string>();

            // Map roles for merchant context
            foreach (var role in operatingPlatformRoles)
            {
                switch (role)
                {
                    case PlatformRole.MerchantOwner:
                        roleList.AddRange(["merchant_owner", "admin"]);
                        break;
                    case PlatformRole.MerchantAdmin:
                        roleList.AddRange(["merchant_admin"]);
                        break;
                    case PlatformRole.MerchantFinanceAdmin:
                        roleList.AddRange(["finance_admin"]);
                        break;
                    case PlatformRole.MerchantFinanceOperator:
                        roleList.AddRange(["finance_operator"]);
                        break;
                    case PlatformRole.MerchantWebsiteAdmin:
                        roleList.AddRange(["website_admin"]);
                        break;
                    case PlatformRole.MerchantWebsiteOperator:
                        roleList.AddRange(["website_operator"]);
                        break;
                    case PlatformRole.MerchantInventoryAdmin:
                        roleList.AddRange(["inventory_admin"]);
                        break;
                    case PlatformRole.MerchantInventoryOperator:
                        roleList.AddRange(["inventory_operator"]);
                        break;
                    case PlatformRole.MerchantMarketingAdmin:
                        roleList.AddRange(["marketing_admin"]);
                        break;
                    case PlatformRole.MerchantMarketingOperator:
                        roleList.AddRange(["marketing_operator"]);
                        break;
                    case PlatformRole.MerchantCustomerAdmin:
                        roleList.AddRange(["customer_admin"]);
                        break;
                    case PlatformRole.MerchantCustomerOperator:
                        roleList.AddRange(["customer_operator"]);
                        break;
                    case PlatformRole.MerchantSalesAdmin:
                        roleList.AddRange(["sales_admin"]);
                        break;
                    case PlatformRole.MerchantSalesOperator:
                        roleList.AddRange(["sales_operator"]);
                        break;
                    default:
                        roleList.AddRange(["merchant_staff"]);
                        break;
                }
            }

            // Remove duplicates
            roleList = roleList.Distinct().ToList();

            // Add user_type claim
            claims.Add(new Claim("torrozo:user_type", userType));

            // Add roles claim as JSON array
            claims.Add(new Claim("torrozo:roles", JsonSerializer.Serialize(roleList.ToArray())));

            // Add individual role claims for direct .User.IsInRole() checks
            // This allows ASP.NET Core authorization to work with string role names
            if (roleList.Any())
            {
                // Add the primary role as a standard "role" claim
                claims.Add(new Claim("role", roleList.First()));
            }
        }

        // The lifetime, issuer and audience match the regular token, so the two kinds of token
        // differ only in their claims.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Expires = DateTime.UtcNow.AddHours(1),
            Issuer = platformAppConfig.AuthenticationConfig?.Issuer ?? "torrozo-platform",
            Audience = "torrozo-platform",
            SigningCredentials =
                new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        var tokenString = tokenHandler.WriteToken(token);

        // Generate refresh token
        var refreshToken = GenerateRefreshToken();

        return new AuthTokenResponse
        {
            AccessToken = tokenString,
            RefreshToken = refreshToken,
            TokenType = "Bearer",
            ExpiresIn = 3600, // 1 hour
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A null config section, a null secret and a whitespace-only secret all throw
    /// InvalidOperationException. The exception propagates out of every token builder that calls
    /// this method.
    /// </summary>
    private string GetJwtSecret()
    {
        var jwtSecret = platformAppConfig.AuthenticationConfig?.JwtSecret;
        if (string.IsNullOrWhiteSpace(jwtSecret))
            throw new InvalidOperationException("JWT secret not configured. Set the authentication JwtSecret in configuration.");
        return jwtSecret;
    }

    /// <summary>
    /// Takes 32 bytes from the cryptographic random generator and Base64-encodes them to a
    /// 44-character string: ten 3-byte groups plus 2 leftover bytes, padded to 11 groups of 4. The
    /// result may contain '+', '/' and '='.
    /// </summary>
    private string GenerateRefreshToken()
    {
        var randomBytes = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(randomBytes);
        return Convert.ToBase64String(randomBytes);
    }

    /// <summary>
    /// Null or empty tokens are ignored and nothing is written. Otherwise the token, a 30-day
    /// expiry and the last-used time are set on the passed object, and the object is handed to
    /// UpdateAsync. This is why callers reload the record after RecordSuccessfulLogin before
    /// calling here.
    /// </summary>
    public async Task StoreRefreshToken(AuthCredentials authCredentials, string? refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken)) return;

        authCredentials.RefreshToken = refreshToken;
        authCredentials.RefreshTokenExpiresUtc = DateTime.UtcNow.AddDays(30); // 30 days expiry
        authCredentials.RefreshTokenLastUsedUtc = DateTime.UtcNow;

        // Update the authentication credentials with the refresh token
        await authCredentialsRepository.UpdateAsync(authCredentials);
    }

    /// <summary>
    /// Looks the record up by token value and returns it only if one is found and not past its
    /// expiry. A record whose expiry is null counts as valid. An expired token is cleared on the
    /// record and saved, so trying the same token again finds no record at all.
    /// </summary>
    public async Task<AuthCredentials?> ValidateRefreshTokenAsync(string? refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken)) return null;

        var authCredentials = await authCredentialsRepository.GetByRefreshTokenAsync(refreshToken);
        if (authCredentials == null) return null;

        if (authCredentials.RefreshTokenExpiresUtc.HasValue &&
            authCredentials.RefreshTokenExpiresUtc.Value < DateTime.UtcNow)
        {
            // Clear expired refresh token
            authCredentials.RefreshToken = null;
            authCredentials.RefreshTokenExpiresUtc = null;
            await authCredentialsRepository.UpdateAsync(authCredentials);
            return null;
        }

        return authCredentials;
    }

    /// <summary>
    /// Gets permission IDs for a user based on their role.
    /// Use GetPermissionHashForUser() instead to store only a hash in JWT.
    /// </summary>
    [Obsolete("JWT no longer stores full permission list. Use GetPermissionHashForUser instead.")]
    private List<string> GetPermissionsForUser(DbObjectId contactId, PlatformRole role)
    {
        // Waits synchronously on the async permission lookup and returns the raw id list. Any
        // exception is logged twice and an empty list is returned.
        try
        {
            // Always use database permissions based on role
            var permissionsTask = permissionService.GetUserPermissionIdsAsync(contactId, role);
            return permissionsTask.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Log error but fallback to empty permissions
            platformAppConfig.LogError($"Failed to get permissions for contact {contactId}: {ex.Message}", ex);
            platformAppConfig.LogError($"Permission system unavailable for contact {contactId}. Returning empty permissions.");
            return new List<string>();
        }
    }

    /// <summary>
    /// Waits synchronously on the permission service because the token builders that call it are
    /// synchronous. IDs are sorted with the default string comparer and joined by commas before
    /// SHA-256 hashing, so the same set in any order gives the same 44-character Base64 hash.
    /// Example: ["b","a"] and ["a","b"] both hash "a,b". An empty list hashes the empty string,
    /// which differs from the empty result returned on failure.
    /// </summary>
    private string GetPermissionHashForUser(DbObjectId contactId, PlatformRole role)
    {
        try
        {
            var permissions = permissionService.GetUserPermissionIdsAsync(contactId, role)
                .GetAwaiter().GetResult();
            var sorted = permissions.OrderBy(x => x).ToList();
            var combined = string.Join(",", sorted);
            using var sha256 = SHA256.Create();
            return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(combined)));
        }
        catch (Exception ex)
        {
            platformAppConfig.LogError($"Failed to compute permission hash for contact {contactId}: {ex.Message}", ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// All three conditions must hold: lockout enabled, an end time set, and that time still in the
    /// future. Once the end time passes, the account is treated as unlocked without any change to
    /// the record.
    /// </summary>
    private bool IsAccountLockedOut(AuthCredentials authCredentials)
    {
        return authCredentials.LockoutEnabled &&
               authCredentials.LockoutEndUtc.HasValue &&
               authCredentials.LockoutEndUtc.Value > DateTime.UtcNow;
    }

    /// <summary>
    /// Passes the repository the count as it was before this failure, then increments the in-memory
    /// copy. AuthenticateAsync can then report the new count without reloading.
    /// </summary>
    private async Task RecordFailedLoginAttempt(AuthCredentials authCredentials)
    {
        await authCredentialsRepository.RecordFailedLoginAttemptAsync(authCredentials.Id, authCredentials.AccessFailedCount);
        authCredentials.AccessFailedCount++;
    }

    /// <summary>
    /// Delegates entirely to the repository and does not update the caller's AuthCredentials
    /// object, hence the reloads that follow each call.
    /// </summary>
    private async Task RecordSuccessfulLogin(AuthCredentials authCredentials)
    {
        await authCredentialsRepository.RecordSuccessfulLoginAsync(authCredentials.Id);
    }

    /// <summary>
    /// Passes if any single role grants access. CustomerContact needs the contact's owner merchant
    /// to be the target merchant. Merchant roles need the associated merchant to be the target, or
    /// the owner merchant to be the first predefined platform account. TorroZoSupport, TorroZoAdmin
    /// and GlobalSuperAdmin always pass, and other roles never do. Example: [CustomerContact,
    /// MerchantAdmin] for a contact associated with merchant M passes for M through MerchantAdmin.
    /// </summary>
    private bool ValidateMerchantAccess(Contact contact, Merchant merchant,
        List<PlatformRole> roles)
    {
        return roles.Any(role =>
            role switch
            {
                PlatformRole.CustomerContact =>
                    contact.OwnerMerchantId == merchant.Id,
                PlatformRole.MerchantOwner or PlatformRole.MerchantAdmin or PlatformRole.MerchantFinanceAdmin or PlatformRole.MerchantFinanceOperator or PlatformRole.MerchantWebsiteAdmin or PlatformRole.MerchantWebsiteOperator or PlatformRole.MerchantInventoryAdmin or PlatformRole.MerchantInventoryOperator or PlatformRole.MerchantMarketingAdmin or PlatformRole.MerchantMarketingOperator or PlatformRole.MerchantCustomerAdmin or PlatformRole.MerchantCustomerOperator or PlatformRole.MerchantSalesAdmin or PlatformRole.MerchantSalesOperator =>
                    contact.AssociatedMerchantId == merchant.Id ||
                    contact.OwnerMerchantId == OeCoreConfig.Presets.Platform.PredefinedPlatformAccountIds[0],
                PlatformRole.TorroZoSupport or PlatformRole.TorroZoAdmin or PlatformRole.GlobalSuperAdmin =>
                    true, // TorroZo platform staff can access any merchant
                _ => false
            }
        );
    }

    /// <summary>
    /// Creates a fresh record with lockout enabled and zero failures, so the failed-attempt
    /// messages and lockout apply from the first login. Two-factor and both confirmations start
    /// off. Returns the contact id as a string, not an id of the new record.
    /// </summary>
    public async Task<string> CreateUserAsync(Contact contact, string password, Merchant ownerMerchant)
    {
        var authCredentials = new AuthCredentials()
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

        await authCredentialsRepository.CreateAsync(authCredentials);

        return contact.Id.ToString();
    }

    /// <summary>
    /// Finds the contact by email only, while login also accepts usernames. Returns false when the
    /// contact or its record is missing, or when the repository reports that nothing changed. The
    /// second read after a successful unlock only feeds the verification log line and does not
    /// affect the result.
    /// </summary>
    public async Task<bool> UnlockAccountAsync(string email)
    {
        platformAppConfig.LogInformation($"[UnlockAccount] Starting unlock for email: {email}");

        var contact = await contactService.GetContactByEmailAsync(email);
        if (contact == null)
        {
            platformAppConfig.LogWarning($"[UnlockAccount] Contact not found for email: {email}");
            return false;
        }

        platformAppConfig.LogInformation($"[UnlockAccount] Found contact ID: {contact.Id}");

        var authCredentials = await authCredentialsRepository.GetByContactIdAsync(contact.Id);
        if (authCredentials == null)
        {
            platformAppConfig.LogWarning($"[UnlockAccount] No auth credentials found for contact ID: {contact.Id}");
            return false;
        }

        platformAppConfig.LogInformation($"[UnlockAccount] Before unlock - LockoutEnabled: {authCredentials.LockoutEnabled}, LockoutEndUtc: {authCredentials.LockoutEndUtc}, AccessFailedCount: {authCredentials.AccessFailedCount}");

        bool unlocked = await authCredentialsRepository.UnlockAccountAsync(authCredentials.Id);

        if (unlocked)
        {
            platformAppConfig.LogInformation("[UnlockAccount] Account successfully unlocked");

            // Fetch fresh to verify
            var freshAuth = await authCredentialsRepository.GetByContactIdAsync(contact.Id);
            platformAppConfig.LogInformation($"[UnlockAccount] Verification - LockoutEnabled: {freshAuth?.LockoutEnabled}, LockoutEndUtc: {freshAuth?.LockoutEndUtc}, AccessFailedCount: {freshAuth?.AccessFailedCount}");
        }
        else
        {
            platformAppConfig.LogWarning("[UnlockAccount] Failed to unlock account - no documents modified");
        }

        return unlocked;
    }

    /// <summary>
    /// The contactId string is converted to a DbObjectId for both lookups. The credential record is
    /// checked first and then the contact, and if either is missing the method returns false with
    /// nothing written. A new SecurityStamp is issued along with the hash, and
    /// RequiresPasswordChange is cleared.
    /// </summary>
    public async Task<bool> UpdatePasswordAsync(string contactId, string newPassword)
    {
        var authCredentials = await authCredentialsRepository.GetByContactIdAsync(new DbObjectId(contactId));
        if (authCredentials == null)
        {
            return false;
        }

        var contact = await contactService.GetContactAsync(new DbObjectId(contactId));
        if (contact == null)
        {
            return false;
        }

        authCredentials.PasswordHash = _passwordHasher.HashPassword(contact, newPassword);
        authCredentials.SecurityStamp = Guid.NewGuid().ToString();
        authCredentials.PasswordLastChangedUtc = DateTime.UtcNow;
        authCredentials.RequiresPasswordChange = false;

        await authCredentialsRepository.UpdateAsync(authCredentials);
        return true;
    }

    /// <summary>
    /// Generates a JWT token on-demand from custom claims for authentication testing
    /// </summary>
    /// <param name="claims">Dictionary of custom claims to include in the JWT</param>
    /// <param name="configuration">Configuration containing TorroZo:Auth:JwtSecret</param>
    /// <returns>Generated JWT token</returns>
    /// <exception cref="InvalidOperationException">If JWT secret is not configured</exception>
    public static string GenerateCustomJwtToken(Dictionary<string, object> claims, IConfiguration configuration)
    {
        var tokenHandler = new JwtSecurityTokenHandler();

        // Reads the secret straight from the TorroZo:Auth:JwtSecret configuration key instead of
        // platformAppConfig, since this method is static. A missing key throws
        // InvalidOperationException.
        var jwtSecret = configuration["TorroZo:Auth:JwtSecret"]
            ?? throw new InvalidOperationException("JWT secret not configured. Set TorroZo:Auth:JwtSecret in configuration.");

        var key = Encoding.UTF8.GetBytes(jwtSecret);

        // Each dictionary entry becomes one string claim. Null values become an empty string and
        // other values their ToString form; for example, a value of 42 gives the claim value "42".
        var jwtClaims = claims.Select(kvp => new Claim(kvp.Key, kvp.Value?.ToString() ?? "")).ToList();

        // An exp entry sets the expiry as Unix seconds through Convert.ToInt64, so both numbers
        // and numeric strings work. Example: an exp 3600 seconds past the current Unix time gives
        // a one-hour token. Without exp the token lasts one hour. No issuer or audience is set,
        // which matches the validator below, since it checks neither.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(jwtClaims),
            Expires = claims.ContainsKey("exp")
                ? DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(claims["exp"])).UtcDateTime
                : DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        return tokenHandler.WriteToken(token);
    }

    /// <summary>
    /// Validates a JWT token and returns the claims if valid, otherwise returns null
    /// </summary>
    /// <param name="token">JWT token to validate</param>
    /// <param name="configuration">Configuration containing TorroZo:Auth:JwtSecret</param>
    /// <returns>Dictionary of claims if token is valid, null otherwise</returns>
    public static Dictionary<string, object>? ValidateCustomJwtToken(string token, IConfiguration configuration)
    {
        // Any failure is caught and returns null, so callers cannot tell causes apart. That
        // includes a missing secret, a bad signature and an expired token.
        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();

            var jwtSecret = configuration["TorroZo:Auth:JwtSecret"]
                ?? throw new InvalidOperationException("JWT secret not configured. Set TorroZo:Auth:JwtSecret in configuration.");

            var key = Encoding.UTF8.GetBytes(jwtSecret);

            // Checks the signature and, by the library's default, the lifetime. Zero clock skew
            // means a token is rejected as soon as its exp passes. Issuer and audience are not
            // checked.
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(key),
                ValidateIssuer = false,
                ValidateAudience = false,
                ClockSkew = TimeSpan.Zero
            };

            tokenHandler.ValidateToken(token, validationParameters, out SecurityToken validatedToken);
            // The cast holds because JwtSecurityTokenHandler produces a JwtSecurityToken when
            // validation succeeds.
            var jwtToken = (JwtSecurityToken)validatedToken;

            var claims = new Dictionary<string, object>();
            // Claims are keyed by type, so repeated types keep only the last value; a token with
            // two role claims returns one. Every value comes back as a string, including exp.
            foreach (var claim in jwtToken.Claims)
            {
                claims[claim.Type] = claim.Value;
            }

            return claims;
        }
        catch
        {
            return null;
        }
    }

    #endregion
}
