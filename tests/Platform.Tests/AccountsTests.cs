/*
 * Covers sign-in with signed access tokens and stored refresh tokens, lockout, TOTP two-factor and
 * backup codes, impersonation, legacy-user sign-in, mail app passwords, contacts, customer groups,
 * document numbers, the subscription bootstrap and the merchant context. Most tests start from
 * StartWithContactAsync, which builds a host with a signing secret, a merchant and a staff contact
 * with a password. Validate checks issued tokens against that same secret, issuer and audience,
 * and TotpCode computes the current code on its own so two-factor tests do not lean on the
 * service's own code generator. Each test starts a fresh host, so no state crosses tests.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using TorroZo;
using TorroZo.Biz.Customers;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Old.Accounts;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Directory;
using TorroZo.Data.Platform.Old.Accounts;
using TorroZo.Services.Platform.Accounts;
using TorroZo.Services.Platform.Core.Accounts;
using TorroZo.Services.Platform.Old.Accounts;
using MerchantService = TorroZo.Services.Platform.Core.Accounts.MerchantService;

namespace Platform.Tests;

public class AccountsTests
{
    /// <summary>
    /// Given to the host as its signing secret and reused by Validate as the symmetric key, so
    /// tokens the service signs can be checked here.
    /// </summary>
    internal const string Secret = "a-test-signing-secret-of-at-least-32-bytes";
    private const string Password = "Tr0ub4dor&Zebra";

    /// <summary>The platform with a merchant and one of its staff contacts, who has a password.</summary>
    internal static async Task<(IServiceProvider Services, Merchant Merchant, Contact Contact)> StartWithContactAsync(string email = "ann@shop.test")
    {
        // Each call starts a new host, so callers in other test classes get their own stores.
        var services = PlatformTestHost.Start(("TORROZO_AUTH_JWT_SECRET", Secret));
        var merchant = await services.GetRequiredService<MerchantRepository>().CreateMerchantAsync(new Merchant { Name = "Corner Shop" });
        // The contact is both owned by and associated with the merchant; the email parameter lets
        // each test use its own address.
        var contact = await services.GetRequiredService<ContactService>().CreateContactAsync(new Contact
        {
            PrimaryEmail = email, FirstName = "Ann", LastName = "Lee", OwnerMerchantId = merchant!.Id, AssociatedMerchantId = merchant.Id
        });
        await services.GetRequiredService<NativeAuthService>().CreateUserAsync(contact, Password, merchant);
        return (services, merchant, contact);
    }

    /// <summary>
    /// ValidateToken throws when the signature, issuer, audience or lifetime check fails, so a test
    /// that reads claims from the result has already proved the token is valid.
    /// </summary>
    private static ClaimsPrincipal Validate(string token) => new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
    {
        ValidIssuer = "TorroZo", ValidAudience = "torrozo-platform", IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Secret))
    }, out _);

    /// <summary>The current six-digit code of a Base32 TOTP secret (RFC 6238, SHA-1, 30 s).</summary>
    internal static string TotpCode(string secret)
    {
        // Each Base32 character becomes its 5-bit index in the alphabet, padded with leading
        // zeros: A gives 00000 and B gives 00001.
        var bits = string.Concat(secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // Only whole bytes are kept; a 32-character secret gives 160 bits, which is 20 bytes.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is the number of whole 30-second steps since the Unix epoch; 95 seconds
        // gives step 3.
        var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        // BitConverter uses the machine's byte order, so on a little-endian host the 8 bytes are
        // reversed into the big-endian counter the standard uses.
        Array.Reverse(step);
        var hash = HMACSHA1.HashData(key, step);
        // The low four bits of the last hash byte pick an offset from 0 to 15; with a 20-byte
        // SHA-1 hash, offset plus 3 is at most 18, so the four bytes read are always in range.
        var offset = hash[^1] & 0xf;
        // The top bit is masked so the 31-bit value is never negative, then it is reduced modulo a
        // million and padded: 42 becomes 000042.
        return ((((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3]) % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task A_contact_signs_in_with_the_right_password_and_gets_tokens_with_its_claims_and_a_stored_refresh_token()
    {
        var (services, merchant, contact) = await StartWithContactAsync();
        var auth = services.GetRequiredService<NativeAuthService>();

        // The address is given in a different case from the stored one, so the lookup ignores
        // case.
        var tokens = await auth.AuthenticateAsync("ANN@shop.test", Password, merchant, [PlatformRole.MerchantOwner]);

        var claims = Validate(tokens.AccessToken);
        Assert.Equal(contact.Id.ToString(), claims.FindFirstValue(ClaimTypes.NameIdentifier));
        Assert.Equal("Ann Lee", claims.FindFirstValue(ClaimTypes.Name));
        Assert.Equal(merchant.Id.ToString(), claims.FindFirstValue("torrozo:owner_merchant_id"));
        Assert.Equal("merchant", claims.FindFirstValue("torrozo:user_type"));
        // The roles claim is a JSON array, and the single MerchantOwner role passed in yields both
        // names shown.
        Assert.Equal("[\"merchant_owner\",\"admin\"]", claims.FindFirstValue("torrozo:roles"));
        Assert.Contains("\"platform_roles\":[\"MerchantOwner\"]", claims.FindFirstValue("torrozo"));
        Assert.NotEmpty(claims.FindFirstValue("perm_hash")!);
        var stored = (await auth.ValidateRefreshTokenAsync(tokens.RefreshToken))!;
        // The first sign-in is recorded on the stored refresh token as a login count of 1 with a
        // last-login time.
        Assert.Equal((contact.Id, 1), (stored.ContactId, stored.LoginCount));
        Assert.NotNull(stored.LastLoginUtc);
        Assert.Null(await auth.ValidateRefreshTokenAsync("not-a-stored-token"));
        // An unknown address gives null, whereas a wrong password for a known address throws, as
        // the lockout test shows.
        Assert.Null(await auth.AuthenticateAsync("nobody@shop.test", Password));
    }

    [Fact]
    public async Task Wrong_passwords_count_down_to_a_lockout_that_refuses_the_right_password_until_unlocked()
    {
        var (services, _, _) = await StartWithContactAsync();
        var auth = services.GetRequiredService<NativeAuthService>();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.AuthenticateAsync("ann@shop.test", "Wrong-pass-1"));
        // The loop below then starts at four remaining attempts and not three, so this successful
        // sign-in cleared the earlier failure; five failures in a row lock the account.
        Assert.NotNull(await auth.AuthenticateAsync("ann@shop.test", Password));

        for (var remaining = 4; remaining >= 0; remaining--)
        {
            var failed = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.AuthenticateAsync("ann@shop.test", "Wrong-pass-1"));
            Assert.Equal((remaining, remaining == 0), ((int)failed.Data["remaining_attempts"]!, (bool)failed.Data["is_locked"]!));
        }
        var locked = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.AuthenticateAsync("ann@shop.test", Password));
        // Right after locking, the remaining lockout time reads exactly 30 minutes, and even the
        // right password is refused.
        Assert.Equal(30d, locked.Data["minutes_remaining"]);

        Assert.True(await auth.UnlockAccountAsync("ann@shop.test"));
        Assert.NotNull(await auth.AuthenticateAsync("ann@shop.test", Password));
    }

    [Fact]
    public async Task A_contact_with_two_factor_on_must_finish_sign_in_with_a_fresh_code()
    {
        var (services, _, contact) = await StartWithContactAsync();
        var auth = services.GetRequiredService<NativeAuthService>();
        var totp = services.GetRequiredService<TotpMfaService>();
        var setup = await totp.EnableTotpAsync(contact.Id);
        var secret = setup.SecretKey;
        // Verifying setup with the current code turns two-factor on, which the sign-in below
        // depends on.
        Assert.True(await totp.VerifyTotpSetupAsync(contact.Id, TotpCode(secret)));

        // The right password alone now throws this challenge, carrying the contact id as a string
        // so the caller can finish with a code.
        var challenge = await Assert.ThrowsAsync<TwoFactorRequiredException>(() => auth.AuthenticateAsync("ann@shop.test", Password));
        Assert.Equal(contact.Id.ToString(), challenge.Data["contact_id"]);

        var code = TotpCode(secret);
        var tokens = await auth.AuthenticateWithTotpAsync(contact.Id, code);
        Assert.Equal(contact.Id.ToString(), Validate(tokens.AccessToken).FindFirstValue("torrozo:user_id"));
        // Reusing the code that just signed in is refused, so a code cannot be replayed.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.AuthenticateWithTotpAsync(contact.Id, code));

        Assert.NotNull(await auth.AuthenticateWithTotpAsync(contact.Id, setup.BackupCodes![0]));
        // One of the ten backup codes was used, leaving nine, and the same backup code then fails.
        Assert.Equal(9, await totp.GetRemainingBackupCodesAsync(contact.Id));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.AuthenticateWithTotpAsync(contact.Id, setup.BackupCodes[0]));
    }

    [Fact]
    public async Task Impersonation_tokens_name_the_impersonator_and_an_updated_password_replaces_the_old_one()
    {
        var (services, merchant, contact) = await StartWithContactAsync();
        var auth = services.GetRequiredService<NativeAuthService>();

        // Impersonation tokens are made without a password and carry the impersonator's name in
        // their own claim.
        var claims = Validate(auth.GenerateImpersonationTokensForContact(contact, [PlatformRole.MerchantAdmin], merchant, "support-7").AccessToken);
        Assert.Equal(("support-7", "merchant"), (claims.FindFirstValue("torrozo:impersonated_by"), claims.FindFirstValue("torrozo:user_type")));

        Assert.True(await auth.UpdatePasswordAsync(contact.Id.ToString(), "N3w-Sturdy#Pass"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.AuthenticateAsync("ann@shop.test", Password));
        Assert.NotNull(await auth.AuthenticateAsync("ann@shop.test", "N3w-Sturdy#Pass"));
    }

    [Fact]
    public async Task A_legacy_user_is_found_checked_and_moved_to_credentials_on_first_sign_in()
    {
        var services = PlatformTestHost.Start(("TORROZO_AUTH_JWT_SECRET", Secret));
        // The lockout end is the earliest possible date, so the legacy user is not locked out.
        var legacy = new LegacyUser { Email = "old@shop.test", UserName = "olduser", LockoutEndDateUtc = DateTime.MinValue };
        // The hash is made with the ASP.NET Core Identity hasher, the format the legacy store is
        // checked against.
        legacy.PasswordHash = new PasswordHasher<LegacyUser>().HashPassword(legacy, "legacy-pass");
        await services.GetRequiredService<LegacyUserRepository>().CreateAsync(legacy);
        var legacyUsers = services.GetRequiredService<LegacyUserService>();

        // The user is found by user name given in a different case.
        Assert.Equal(legacy.Id, (await legacyUsers.GetLegacyUserByEmailOrUsernameAsync("OldUser"))!.Id);
        Assert.Null(await legacyUsers.AuthenticateLegacyUserAsync("old@shop.test", "wrong"));
        Assert.NotNull(await legacyUsers.AuthenticateLegacyUserAsync("olduser", "legacy-pass"));

        // The contact gets the legacy email but no password of its own, so the sign-in below can
        // only pass through the legacy user.
        var contact = await services.GetRequiredService<ContactService>().CreateContactAsync(new Contact { PrimaryEmail = "old@shop.test" });
        var tokens = (await services.GetRequiredService<NativeAuthService>().AuthenticateAsync("old@shop.test", "legacy-pass"))!;
        Assert.Equal(contact.Id, (await services.GetRequiredService<NativeAuthService>().ValidateRefreshTokenAsync(tokens.RefreshToken))!.ContactId);
        // A second sign-in with the legacy password still works after the first one.
        Assert.NotNull(await services.GetRequiredService<NativeAuthService>().AuthenticateAsync("old@shop.test", "legacy-pass"));
    }

    [Fact]
    public async Task Totp_is_enabled_verified_checked_against_replay_and_backup_codes_then_regenerated_and_disabled()
    {
        var (services, _, contact) = await StartWithContactAsync();
        var totp = services.GetRequiredService<TotpMfaService>();

        var setup = await totp.EnableTotpAsync(contact.Id);
        // The account label in the URI has its at sign percent-encoded as %40.
        Assert.StartsWith("otpauth://totp/TorroZo:ann%40shop.test?secret=" + setup.SecretKey, setup.QrCodeUri);
        Assert.Equal(10, setup.BackupCodes!.Count);
        // Adding 500000 modulo a million always yields a six-digit code different from the current
        // one: 123456 becomes 623456 and 700000 becomes 200000. The failed try does not block the
        // right code next.
        Assert.False(await totp.VerifyTotpSetupAsync(contact.Id, ((int.Parse(TotpCode(setup.SecretKey)) + 500_000) % 1_000_000).ToString("D6")));
        Assert.True(await totp.VerifyTotpSetupAsync(contact.Id, TotpCode(setup.SecretKey)));

        var code = TotpCode(setup.SecretKey);
        Assert.Equal("TOTP", (await totp.ValidateTotpAsync(contact.Id, code)).Method);
        // The second use of the same time code gets the replay error.
        Assert.Equal("Code has already been used", (await totp.ValidateTotpAsync(contact.Id, code)).Error);
        Assert.Equal("BackupCode", (await totp.ValidateTotpAsync(contact.Id, setup.BackupCodes[0])).Method);
        Assert.False((await totp.ValidateTotpAsync(contact.Id, setup.BackupCodes[0])).IsValid);
        // One backup code has been used, leaving nine.
        Assert.Equal(9, await totp.GetRemainingBackupCodesAsync(contact.Id));

        var fresh = await totp.RegenerateBackupCodesAsync(contact.Id);
        // Regenerating replaces the whole set, so an unused old code fails while a new one works.
        Assert.False((await totp.ValidateTotpAsync(contact.Id, setup.BackupCodes[1])).IsValid);
        Assert.True((await totp.ValidateTotpAsync(contact.Id, fresh![0])).IsValid);

        Assert.True(await totp.DisableTotpAsync(contact.Id));
        // Once disabled, even a correct current code is answered with this error.
        Assert.Equal("Two-factor authentication is not enabled", (await totp.ValidateTotpAsync(contact.Id, TotpCode(setup.SecretKey))).Error);
    }

    [Fact]
    public async Task Mail_app_passwords_are_shown_once_validated_per_protocol_listed_counted_and_revoked()
    {
        var (services, _, contact) = await StartWithContactAsync();
        var appPasswords = services.GetRequiredService<MailAppPasswordService>();

        var created = await appPasswords.GenerateAppPasswordAsync(contact.Id, "Phone", ["imap"], "10.0.0.1");
        // The password is 16 characters of upper-case letters and digits 2 to 9, leaving out I, O,
        // 0 and 1.
        Assert.Matches("^[A-HJ-NP-Z2-9]{16}$", created.PlainPassword);
        // A password allowed only for imap fails for smtp.
        Assert.False((await appPasswords.ValidateAppPasswordAsync("ann@shop.test", created.PlainPassword!, "smtp")).IsValid);
        var valid = await appPasswords.ValidateAppPasswordAsync("ann@shop.test", created.PlainPassword!, "imap", "10.0.0.2");
        Assert.Equal((true, contact.Id, "Phone"), (valid.IsValid, valid.ContactId, valid.Label));

        var listed = Assert.Single(await appPasswords.GetAppPasswordsAsync(contact.Id));
        // The usage count is 1 after two validation attempts, so the failed smtp attempt was not
        // counted; the protocol is listed in upper case.
        Assert.Equal((created.AppPasswordId, 1, "IMAP"), (listed.Id, listed.UsageCount, listed.AllowedProtocols.Single()));

        Assert.True(await appPasswords.RevokeAppPasswordAsync(contact.Id, created.AppPasswordId!));
        Assert.Equal("Invalid app password", (await appPasswords.ValidateAppPasswordAsync("ann@shop.test", created.PlainPassword!, "imap")).Error);
        // Revoked app passwords are left out of the list.
        Assert.Empty(await appPasswords.GetAppPasswordsAsync(contact.Id));
    }

    [Fact]
    public async Task A_legacy_bcrypt_app_password_is_imported_as_it_is_and_validates()
    {
        var (services, _, contact) = await StartWithContactAsync();
        var appPasswords = services.GetRequiredService<MailAppPasswordService>();

        // The bcrypt hash is imported as it is, without the plain secret.
        Assert.True(await appPasswords.ImportLegacyAppPasswordAsync(contact.Id, BCrypt.Net.BCrypt.HashPassword("old-mail-secret"), "Old client", ["pop3"]));

        // The protocol was stored in lower case and is checked here in upper case, so the match
        // ignores case.
        Assert.True((await appPasswords.ValidateAppPasswordAsync("ann@shop.test", "old-mail-secret", "POP3")).IsValid);
        Assert.False((await appPasswords.ValidateAppPasswordAsync("ann@shop.test", "other-secret", "POP3")).IsValid);
    }

    [Fact]
    public async Task Contacts_are_found_by_id_and_email_within_a_merchant_and_saved()
    {
        var (services, merchant, contact) = await StartWithContactAsync();
        var contacts = services.GetRequiredService<ContactService>();

        Assert.Equal(contact.Id, (await contacts.GetContactByEmailAsync("ann@shop.test", merchant.Id))!.Id);
        // The same email under another merchant id finds nothing, so the lookup is scoped to the
        // merchant.
        Assert.Null(await contacts.GetContactByEmailAsync("ann@shop.test", DbObjectId.NewId()));
        contact.LastName = "Lee-Smith";
        await contacts.UpdateContactAsync(contact);
        Assert.Equal("Lee-Smith", (await contacts.GetContactAsync(contact.Id))!.LastName);
        Assert.Single(await contacts.GetContactsAsync(new ContactQuery { OwnerMerchantId = merchant.Id }));
    }

    [Fact]
    public async Task Customer_groups_are_unique_by_name_per_merchant_searched_updated_and_kept_while_customers_are_in_them()
    {
        var services = PlatformTestHost.Start();
        var groups = services.GetRequiredService<CustomerGroupService>();
        var merchantId = DbObjectId.NewId();

        var vip = await groups.CreateAsync(new CreateCustomerGroupDto { Name = "VIP", Description = "Best buyers" }, merchantId);
        var trade = await groups.CreateAsync(new CreateCustomerGroupDto { Name = "Trade" }, merchantId);
        // The same name under another merchant is allowed.
        await groups.CreateAsync(new CreateCustomerGroupDto { Name = "VIP" }, DbObjectId.NewId());
        // A name that differs only in case from one the merchant already has is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => groups.CreateAsync(new CreateCustomerGroupDto { Name = "vip" }, merchantId));

        var page = await groups.SearchGroupsAsync(new CustomerGroupSearchParams { PageSize = 1, SortOrder = "desc" }, merchantId);
        // With a page size of 1 the two groups give two pages; VIP comes first in descending
        // order, which creation order would not give, since Trade was created later.
        Assert.Equal((2, 2, "VIP"), (page.TotalCount, page.TotalPages, page.Items.Single().Name));
        // Renaming to a name the merchant already uses is refused, while a free name is accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => groups.UpdateAsync(trade.Id, new UpdateCustomerGroupDto { Name = "VIP" }, merchantId));
        Assert.Equal("Wholesale", (await groups.UpdateAsync(trade.Id, new UpdateCustomerGroupDto { Name = "Wholesale" }, merchantId))!.Name);

        await services.GetRequiredService<CustomerRepository>().CreateAsync(new Customer { Email = "c@x.test", OwnerMerchantId = merchantId, CustomerGroups = [vip] });
        // A group that a customer belongs to cannot be deleted, but an unused one can, and it is
        // then gone.
        await Assert.ThrowsAsync<InvalidOperationException>(() => groups.DeleteAsync(vip.Id, merchantId));
        Assert.True(await groups.DeleteAsync(trade.Id, merchantId));
        Assert.Null(await groups.GetByIdAsync(trade.Id, merchantId));
    }

    [Fact]
    public async Task Document_numbers_follow_the_merchants_default_patterns_and_increase()
    {
        var services = PlatformTestHost.Start();
        var merchant = (await services.GetRequiredService<MerchantRepository>().CreateMerchantAsync(new Merchant { Name = "Corner Shop" }))!;
        var numbers = services.GetRequiredService<NumberGenerationService>();
        await numbers.EnsureDefaultPatternsAsync(merchant.Id);
        // The date is taken once so every expected number below uses the same day.
        var today = DateTime.UtcNow;

        Assert.NotNull((await services.GetRequiredService<MerchantRepository>().GetMerchantAccountAsync(merchant.Id))!.NumberGenerationPatterns);
        Assert.Equal($"ORD-{today:yyyyMMdd}-0001", await numbers.GenerateSalesOrderNumberAsync(merchant.Id));
        // Each call moves the sales-order counter on by one.
        Assert.Equal($"ORD-{today:yyyyMMdd}-0002", await numbers.GenerateSalesOrderNumberAsync(merchant.Id));
        // Each document type keeps its own counter, so every type starts at 0001.
        Assert.Equal($"INV-{today:yyyy}-0001", await numbers.GenerateInvoiceNumberAsync(merchant.Id));
        Assert.Equal($"CUS-{today:yyyy}-0001", await numbers.GenerateCustomerNumberAsync(merchant.Id));
        Assert.Equal($"SHP-{today:yyyyMMdd}-0001", await numbers.GenerateShipmentNumberAsync(merchant.Id));
        // The same merchant and key give the same sales-order number each time.
        Assert.Equal(await numbers.GenerateDeterministicSalesOrderNumberAsync(merchant.Id, "cart-42"),
            await numbers.GenerateDeterministicSalesOrderNumberAsync(merchant.Id, "cart-42"));
        // A merchant with no account or patterns makes generation throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => numbers.GenerateInvoiceNumberAsync(DbObjectId.NewId()));
    }

    [Fact]
    public async Task The_subscription_bootstrap_makes_one_subscription_product_for_each_paid_tier()
    {
        var result = await PlatformTestHost.Start().GetRequiredService<TorroZoSubscriptionBootstrapService>().InitializeSubscriptionSystemAsync();

        // Exactly three products are created, one per paid tier, in this order.
        Assert.Equal([MerchantTier.BASIC, MerchantTier.PROFESSIONAL, MerchantTier.ENTERPRISE], result.CreatedProducts.Select(p => p.Tier));
        Assert.All(result.CreatedProducts, p => Assert.Equal((ProductType.SUBSCRIPTION, result.TorroZoMerchantId), (p.Product.ProductType, p.Product.OwnerMerchantId)));
        // The last product, for the top tier, states its monthly price in the description.
        Assert.Contains("£249.00/month + VAT", result.CreatedProducts[^1].Product.FullDescription);
    }

    [Fact]
    public async Task The_merchant_context_gives_the_merchants_settings_and_all_currencies_and_languages_with_its_defaults()
    {
        var services = PlatformTestHost.Start();
        var pound = await services.GetRequiredService<CurrencyRepository>().CreateAsync(new Currency { Name = "Pound", ThreeLetterCode = "GBP", Display = "£" });
        await services.GetRequiredService<CurrencyRepository>().CreateAsync(new Currency { Name = "Euro", ThreeLetterCode = "EUR" });
        await services.GetRequiredService<LanguageRepository>().CreateAsync(new Language { Name = "English", Alpha2 = "en" });
        var merchant = (await services.GetRequiredService<MerchantRepository>().CreateMerchantAsync(
            new Merchant { Name = "Corner Shop", DefaultCurrency = pound, Address = new Address { TownCity = "Leeds" } }))!;
        var merchants = services.GetRequiredService<MerchantService>();

        var context = await merchants.GetMerchantContextAsync(merchant.Id);

        // BusinessType was never set on the merchant and comes back as B2C; the default language
        // is the only language stored.
        Assert.Equal(("Corner Shop", "GBP", "en", "Leeds", "B2C"), (context.Merchant.CompanyName, context.Settings.DefaultCurrency,
            context.Settings.DefaultLanguage, context.Merchant.Address.City, context.Merchant.BusinessType));
        // Every stored currency is listed in code order, with only the merchant's default marked.
        Assert.Equal([("EUR", false), ("GBP", true)], context.Currencies.Select(c => (c.Code, c.IsDefault)));
        Assert.Equal("en", context.Languages.Single().Code);
        // For an unknown merchant the context throws, while the settings call below returns
        // defaults with USD.
        await Assert.ThrowsAsync<InvalidOperationException>(() => merchants.GetMerchantContextAsync(DbObjectId.NewId()));
        Assert.Equal("USD", (await merchants.GetMerchantSettingsAsync(DbObjectId.NewId())).DefaultCurrency);
    }
}
