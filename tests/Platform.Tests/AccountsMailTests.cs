/*
 * Drives password reset, password change, strength scoring, email verification and security-alert
 * limits through the account services, checking mail that the SMTP sink fixture captures. Each
 * test starts its own host with a merchant and a contact that has a known password, through
 * AccountsTests.StartWithContactAsync, then checks both the service results and the messages the
 * sink holds. The sink is one instance for the whole class, so each test uses its own address and
 * MessagesTo only sees that test's mail.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Platform.Security;
using TorroZo.Services.Platform.Accounts;

namespace Platform.Tests;

/// <summary>Account mail, read back from the SMTP sink the mail settings point at.</summary>
public class AccountsMailTests(SmtpSink sink) : IClassFixture<SmtpSink>
{
    /// <summary>
    /// Must equal the password StartWithContactAsync gives the contact, because the change test
    /// passes it as the current password.
    /// </summary>
    private const string Password = "Tr0ub4dor&Zebra";

    [Fact]
    public async Task A_reset_mail_carries_a_link_whose_token_resets_the_password_once()
    {
        var (services, _, contact) = await AccountsTests.StartWithContactAsync("reset@shop.test");
        var passwords = services.GetRequiredService<PasswordManagementService>();

        // The base URL has a trailing slash here, and the next assertion expects a single slash
        // before reset-password, so the link is built without doubling it.
        Assert.True(await passwords.RequestPasswordResetAsync("reset@shop.test", "https://shop.test/"));
        Assert.Contains("https://shop.test/reset-password?token=", sink.MessagesTo("reset@shop.test").Single());
        // The token is read from the captured mail, the same path a user would follow.
        var token = sink.TokenSentTo("reset@shop.test");

        // A weak new password is refused without using up the token, since the next call with the
        // same token succeeds.
        Assert.False(await passwords.ResetPasswordAsync(token, "weak"));
        Assert.True(await passwords.ResetPasswordAsync(token, "N3w-Sturdy#Pass"));
        // A second reset with the same token fails, so a token works once.
        Assert.False(await passwords.ResetPasswordAsync(token, "An0ther-Sturdy#Pass"));
        Assert.NotNull(await services.GetRequiredService<NativeAuthService>().AuthenticateAsync("reset@shop.test", "N3w-Sturdy#Pass"));
        // An unknown address still gets true, but the sink shows no mail for it, so the result
        // does not reveal whether the address has an account.
        Assert.True(await passwords.RequestPasswordResetAsync("nobody@shop.test", "https://shop.test"));
        Assert.Empty(sink.MessagesTo("nobody@shop.test"));
    }

    [Fact]
    public async Task An_expired_reset_token_is_refused()
    {
        var (services, _, contact) = await AccountsTests.StartWithContactAsync("expired@shop.test");
        var passwords = services.GetRequiredService<PasswordManagementService>();
        Assert.True(await passwords.RequestPasswordResetAsync("expired@shop.test", "https://shop.test"));
        var credentials = await services.GetRequiredService<TorroZo.Data.Platform.Accounts.AuthCredentialsRepository>().GetByContactIdAsync(contact.Id);
        // The expiry is moved one second into the past directly in the stored credentials, so the
        // refusal below comes from the stored expiry time and not from the token text.
        credentials!.PasswordResetExpiresUtc = DateTime.UtcNow.AddSeconds(-1);
        await services.GetRequiredService<TorroZo.Data.Platform.Accounts.AuthCredentialsRepository>().UpdateAsync(credentials);

        Assert.False(await passwords.ResetPasswordAsync(sink.TokenSentTo("expired@shop.test"), "N3w-Sturdy#Pass"));
    }

    [Fact]
    public async Task A_password_change_needs_the_current_password_and_a_strong_new_one()
    {
        var (services, _, contact) = await AccountsTests.StartWithContactAsync("change@shop.test");
        var passwords = services.GetRequiredService<PasswordManagementService>();

        // A wrong current password gives this exact error text, before the new password is judged.
        Assert.Equal("Current password is incorrect", (await passwords.ChangePasswordAsync(contact.Id, "wrong", "N3w-Sturdy#Pass")).Error);
        // A right current password with a weak new one fails with a non-empty list of validation
        // errors instead.
        Assert.NotEmpty((await passwords.ChangePasswordAsync(contact.Id, Password, "password")).ValidationErrors!);
        Assert.True((await passwords.ChangePasswordAsync(contact.Id, Password, "N3w-Sturdy#Pass")).Success);
        // After the change the old password is no longer current, so changing again with it fails.
        Assert.False((await passwords.ChangePasswordAsync(contact.Id, Password, "An0ther-Sturdy#Pass")).Success);
    }

    /// <summary>
    /// The fourth case scores Strong yet is invalid, so validity and strength are judged apart; the
    /// third has no upper-case letter and the fifth has four characters.
    /// </summary>
    [Theory]
    [InlineData("Kq7#mX2p", true, PasswordStrength.Strong)]
    [InlineData("Xy7#Kq9!Lm2$Vb4%", true, PasswordStrength.VeryStrong)]
    [InlineData("abcdefg1!", false, PasswordStrength.Moderate)]
    [InlineData("Kq7#mmmmX2", false, PasswordStrength.Strong)]
    [InlineData("Sh1!", false, PasswordStrength.Moderate)]
    public void Password_strength_rules(string password, bool valid, PasswordStrength strength)
    {
        var result = PlatformTestHost.Start().GetRequiredService<PasswordManagementService>().ValidatePasswordStrength(password);
        Assert.Equal((valid, strength), (result.IsValid, result.Strength));
    }

    [Fact]
    public async Task A_verification_mail_token_verifies_the_address_and_resends_wait_for_the_cool_down()
    {
        var (services, _, contact) = await AccountsTests.StartWithContactAsync("verify@shop.test");
        var verification = services.GetRequiredService<EmailVerificationService>();

        Assert.True(await verification.SendEmailVerificationAsync(contact.Id, "https://shop.test"));
        Assert.True((await verification.GetEmailVerificationStatusAsync(contact.Id)).VerificationPending);
        // A resend straight after the first send is refused, and the single captured message below
        // shows it sent nothing.
        Assert.False(await verification.ResendEmailVerificationAsync(contact.Id, "https://shop.test"));
        Assert.Contains("https://shop.test/verify-email?token=", sink.MessagesTo("verify@shop.test").Single());

        // A wrong token fails without using up the real one, which then verifies.
        Assert.False((await verification.VerifyEmailAsync("not-the-token")).Success);
        Assert.True((await verification.VerifyEmailAsync(sink.TokenSentTo("verify@shop.test"))).Success);
        var status = await verification.GetEmailVerificationStatusAsync(contact.Id);
        Assert.Equal((true, false), (status.IsVerified, status.VerificationPending));
        Assert.True(await verification.IsEmailVerifiedAsync(contact.Id));
    }

    [Fact]
    public async Task A_security_alert_is_mailed_until_the_addresss_hourly_limit_is_reached()
    {
        var (services, _, contact) = await AccountsTests.StartWithContactAsync("alert@shop.test");
        var mail = services.GetRequiredService<EmailNotificationService>();

        Assert.True(await mail.SendSecurityAlertAsync(contact, "New sign-in", "From 10.0.0.9"));
        Assert.Contains("From 10.0.0.9", sink.MessagesTo("alert@shop.test").Single());
        // Nine more sends are recorded after the one real alert, with the address in upper case;
        // the refusals below show the limit is then reached and that the address is compared
        // without regard to case.
        for (var i = 1; i < 10; i++)
            await mail.RecordEmailSentAsync("ALERT@shop.test", "Security Alert");

        Assert.False(await mail.CanSendEmailAsync("alert@shop.test", "Security Alert"));
        Assert.False(await mail.SendSecurityAlertAsync(contact, "New sign-in", "again"));
        Assert.Single(sink.MessagesTo("alert@shop.test"));
        // The count is kept per address, so another address can still be mailed.
        Assert.True(await mail.CanSendEmailAsync("other@shop.test", "Security Alert"));
    }
}
