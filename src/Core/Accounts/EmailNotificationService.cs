/*
 * Renders three kinds of HTML notification emails for a contact (password reset, email
 * verification, security alert) and sends them over SMTP with per-address rate limiting. Each
 * public send method builds a body with its private generator, logs, and hands off to
 * SendEmailAsync. SendEmailAsync checks hourly and daily counters in the memory cache, reads SMTP
 * settings from environment variables, sends, and only after a successful send records the
 * timestamp. Failures on these paths are logged and returned as false. The counters are lists of
 * timestamps keyed by lowercased address and guarded by one static lock.
 */
using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Platform.Core.Accounts;
using TorroZo.Common.Platform.Global;

namespace TorroZo.Services.Platform.Core.Accounts;

public class EmailNotificationService : IOEliteService
{
    /// <summary>
    /// Holds the per-address timestamp lists that CanSendEmailAsync reads and prunes and
    /// RecordEmailSentAsync appends to.
    /// </summary>
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Used here only for logging.
    /// </summary>
    private readonly PlatformAppConfig _platformAppConfig;
    /// <summary>
    /// Static, so one lock serializes rate-limit reads and writes across every instance in the
    /// process; this matters because the cached lists are modified in place.
    /// </summary>
    private static readonly object RateLimitLock = new();

    public EmailNotificationService(IMemoryCache cache, PlatformAppConfig platformAppConfig)
    {
        _cache = cache;
        _platformAppConfig = platformAppConfig;
    }

    #region Password Reset Emails

    public async Task<bool> SendPasswordResetEmailAsync(Contact contact, string resetToken, string resetUrl)
    {
        try
        {
            var emailBody = GeneratePasswordResetEmail(contact, resetToken, resetUrl);
            
            // Only the base URL is logged; the token is appended inside GeneratePasswordResetEmail
            // and never reaches this log line.
            _platformAppConfig.LogInformation($"Password reset email for {contact.PrimaryEmail}: {resetUrl}");
            
            // A rate-limited send or an SMTP failure comes back as false from SendEmailAsync
            // without reaching the catch below.
            return await SendEmailAsync(contact.PrimaryEmail, "Reset Your Password", emailBody);
        }
        catch (Exception ex)
        {
            // Reached for exceptions thrown outside SendEmailAsync, such as while rendering the
            // body, because SendEmailAsync catches its own.
            _platformAppConfig.LogError($"Failed to send password reset email to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    /// <summary>
    /// Every value interpolated into the HTML is HTML-encoded first, so names or URLs containing
    /// quotes or angle brackets cannot break the markup or the single-quoted href attribute.
    /// </summary>
    private string GeneratePasswordResetEmail(Contact contact, string resetToken, string resetUrl)
    {
        // Trim drops the stray space when one name part is empty, e.g. FirstName "Ana" with an
        // empty LastName gives "Ana" rather than "Ana ".
        var contactName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
        // The token is joined with '?' and is not URL-encoded, so resetUrl is expected to carry no
        // query string of its own; the whole link is then HTML-encoded for the attribute.
        var resetLink = WebUtility.HtmlEncode($"{resetUrl}?token={resetToken}");
        // Only appears in the message text; nothing in this class enforces the lifetime.
        var expirationMinutes = 15;
        
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <title>Reset Your Password</title>
</head>
<body style='font-family: Arial, sans-serif; max-width: 600px; margin: 0 auto;'>
    <div style='background-color: #f8f9fa; padding: 20px; border-radius: 8px;'>
        <h2 style='color: #333; margin-bottom: 20px;'>Password Reset Request</h2>

        <p>Hi {contactName},</p>

        <p>We received a request to reset your password. Click the button below to set a new password:</p>

        <div style='text-align: center; margin: 30px 0;'>
            <a href='{resetLink}'
               style='background-color: #007bff; color: white; padding: 12px 30px;
                      text-decoration: none; border-radius: 5px; display: inline-block;'>
                Reset Password
            </a>
        </div>

        <p><strong>This link will expire in {expirationMinutes} minutes.</strong></p>

        <p>If you didn't request this password reset, you can safely ignore this email.
           Your password will remain unchanged.</p>

        <div style='margin-top: 30px; padding-top: 20px; border-top: 1px solid #ddd;
                    font-size: 12px; color: #666;'>
            <p>For security reasons, please do not share this email with anyone.</p>
            <p>If you're having trouble clicking the button, copy and paste this URL into your browser:</p>
            <p style='word-break: break-all;'>{resetLink}</p>
        </div>
    </div>
</body>
</html>";
    }

    #endregion

    #region Email Verification Emails

    /// <summary>
    /// Same flow as the password reset sender: render, log the base URL without the token, send,
    /// and map an exception to false.
    /// </summary>
    public async Task<bool> SendEmailVerificationAsync(Contact contact, string verificationToken, string verificationUrl)
    {
        try
        {
            var emailBody = GenerateEmailVerificationEmail(contact, verificationToken, verificationUrl);
            
            _platformAppConfig.LogInformation($"Email verification for {contact.PrimaryEmail}: {verificationUrl}");
            
            return await SendEmailAsync(contact.PrimaryEmail, "Verify Your Email Address", emailBody);
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Failed to send email verification to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    /// <summary>
    /// Mirrors GeneratePasswordResetEmail with a different template; the 24 hour lifetime in the
    /// body is fixed text.
    /// </summary>
    private string GenerateEmailVerificationEmail(Contact contact, string verificationToken, string verificationUrl)
    {
        var contactName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
        var verificationLink = WebUtility.HtmlEncode($"{verificationUrl}?token={verificationToken}");
        
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <title>Verify Your Email Address</title>
</head>
<body style='font-family: Arial, sans-serif; max-width: 600px; margin: 0 auto;'>
    <div style='background-color: #f8f9fa; padding: 20px; border-radius: 8px;'>
        <h2 style='color: #333; margin-bottom: 20px;'>Welcome! Please verify your email</h2>

        <p>Hi {contactName},</p>

        <p>Thank you for creating your account. To complete your registration, please verify your email address by clicking the button below:</p>

        <div style='text-align: center; margin: 30px 0;'>
            <a href='{verificationLink}'
               style='background-color: #28a745; color: white; padding: 12px 30px;
                      text-decoration: none; border-radius: 5px; display: inline-block;'>
                Verify Email Address
            </a>
        </div>

        <p>This verification link will expire in 24 hours.</p>

        <p>If you didn't create this account, you can safely ignore this email.</p>

        <div style='margin-top: 30px; padding-top: 20px; border-top: 1px solid #ddd;
                    font-size: 12px; color: #666;'>
            <p>If you're having trouble clicking the button, copy and paste this URL into your browser:</p>
            <p style='word-break: break-all;'>{verificationLink}</p>
        </div>
    </div>
</body>
</html>";
    }

    #endregion

    #region Security Alert Emails

    /// <summary>
    /// alertType and details are free text from the caller; both go into the body, but only
    /// alertType goes into the log.
    /// </summary>
    public async Task<bool> SendSecurityAlertAsync(Contact contact, string alertType, string details)
    {
        try
        {
            var emailBody = GenerateSecurityAlertEmail(contact, alertType, details);
            
            _platformAppConfig.LogInformation($"Security alert sent to {contact.PrimaryEmail}: {alertType}");
            
            return await SendEmailAsync(contact.PrimaryEmail, "Security Alert", emailBody);
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Failed to send security alert to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    private string GenerateSecurityAlertEmail(Contact contact, string alertType, string details)
    {
        var contactName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
        // Lowercased so it reads mid-sentence, e.g. "New Login" becomes "We detected new login on
        // your account"; ToLower uses the current culture.
        var alertTypeLower = WebUtility.HtmlEncode(alertType.ToLower());
        var alertTypeText = WebUtility.HtmlEncode(alertType);
        var detailsText = WebUtility.HtmlEncode(details);
        // Records when the email is rendered, not when the event happened, always in UTC with a
        // literal "UTC" suffix.
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC");
        
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <title>Security Alert</title>
</head>
<body style='font-family: Arial, sans-serif; max-width: 600px; margin: 0 auto;'>
    <div style='background-color: #fff3cd; padding: 20px; border-radius: 8px; border-left: 4px solid #ffc107;'>
        <h2 style='color: #856404; margin-bottom: 20px;'>🔔 Security Alert</h2>

        <p>Hi {contactName},</p>

        <p>We detected {alertTypeLower} on your account:</p>

        <div style='background-color: #f8f9fa; padding: 15px; border-radius: 5px; margin: 20px 0;'>
            <p><strong>Alert Type:</strong> {alertTypeText}</p>
            <p><strong>Time:</strong> {timestamp}</p>
            <p><strong>Details:</strong> {detailsText}</p>
        </div>

        <p>If this was you, you can safely ignore this email. If you don't recognize this activity,
           please secure your account immediately by changing your password.</p>

        <div style='margin-top: 30px; padding-top: 20px; border-top: 1px solid #ddd;
                    font-size: 12px; color: #666;'>
            <p>This is an automated security notification. Please do not reply to this email.</p>
        </div>
    </div>
</body>
</html>";
    }

    #endregion

    #region Core Email Sending

    /// <summary>
    /// The order is fixed: rate-limit check, config load, send, then record. Because the record
    /// step runs after the send, failed attempts never count toward the limits.
    /// </summary>
    private async Task<bool> SendEmailAsync(string toEmail, string subject, string htmlContent)
    {
        try
        {
            // Rate limiting check - prevent email spam
            if (!await CanSendEmailAsync(toEmail, subject))
            {
                _platformAppConfig.LogWarning($"Email rate limited for {toEmail}");
                return false;
            }

            // Get SMTP configuration
            var smtpConfig = GetSmtpConfiguration();
            // Null comes back only when parsing SMTP_PORT or SMTP_ENABLE_SSL throws; missing
            // variables fall back to defaults instead.
            if (smtpConfig == null)
            {
                _platformAppConfig.LogError("SMTP configuration not found");
                return false;
            }

            // Create SMTP client
            using var smtpClient = new SmtpClient(smtpConfig.Host, smtpConfig.Port)
            {
                Credentials = new NetworkCredential(smtpConfig.Username, smtpConfig.Password),
                EnableSsl = smtpConfig.EnableSsl,
                Timeout = 30000 // 30 second timeout
            };

            // Create mail message
            using var mailMessage = new MailMessage
            {
                From = new MailAddress(smtpConfig.FromEmail, smtpConfig.FromName),
                Subject = subject,
                Body = htmlContent,
                IsBodyHtml = true
            };
            // MailAddressCollection.Add parses the address; a malformed one throws
            // FormatException, which the generic catch turns into false.
            mailMessage.To.Add(toEmail);

            // Send email
            await smtpClient.SendMailAsync(mailMessage);

            // Record email sent for rate limiting
            await RecordEmailSentAsync(toEmail, subject);

            _platformAppConfig.LogInformation($"Email successfully sent to {toEmail} with subject: {subject}");
            return true;
        }
        catch (SmtpException smtpEx)
        {
            // SmtpException carries the server status code, logged here to tell SMTP-level
            // failures apart from configuration or address errors.
            _platformAppConfig.LogError($"SMTP error sending email to {toEmail}: {smtpEx.StatusCode} - {smtpEx.Message}", smtpEx);
            return false;
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Failed to send email to {toEmail}", ex);
            return false;
        }
    }

    /// <summary>
    /// Built fresh on every send. Defaults when a variable is absent: host localhost, port 587, SSL
    /// on, empty credentials.
    /// </summary>
    private SmtpConfiguration? GetSmtpConfiguration()
    {
        try
        {
            // Configuration is read from environment variables
            return new SmtpConfiguration
            {
                Host = Environment.GetEnvironmentVariable("SMTP_HOST") ?? "localhost",
                Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "587"),
                Username = Environment.GetEnvironmentVariable("SMTP_USERNAME") ?? "",
                Password = Environment.GetEnvironmentVariable("SMTP_PASSWORD") ?? "",
                EnableSsl = bool.Parse(Environment.GetEnvironmentVariable("SMTP_ENABLE_SSL") ?? "true"),
                FromEmail = Environment.GetEnvironmentVariable("SMTP_FROM_EMAIL") ?? "noreply@notifications.example",
                FromName = Environment.GetEnvironmentVariable("SMTP_FROM_NAME") ?? "TorroZo System"
            };
        }
        catch (Exception ex)
        {
            // int.Parse and bool.Parse throw on values such as "abc" or "yes"; the null return
            // makes SendEmailAsync log and return false.
            _platformAppConfig.LogError("Error loading SMTP configuration", ex);
            return null;
        }
    }

    #endregion

    #region Rate Limiting

    public async Task<bool> CanSendEmailAsync(string emailAddress, string emailType)
    {
        var normalizedEmail = emailAddress.ToLowerInvariant();
        var hourlyKey = $"email_rate_limit_hourly_{normalizedEmail}";
        var dailyKey = $"email_rate_limit_daily_{normalizedEmail}";
        
        lock (RateLimitLock)
        {
        // Check hourly limit (max 10 emails per hour per address)
        if (_cache.TryGetValue<List<DateTime>>(hourlyKey, out var hourlyAttempts))
        {
            // RemoveAll edits the cached list itself, so pruned entries are gone for later checks
            // too.
            var cutoff = DateTime.UtcNow.AddHours(-1);
            hourlyAttempts!.RemoveAll(time => time < cutoff);
            
            // Ten sends inside the last hour block the eleventh. With sends at 10:05 through
            // 10:50, the next is allowed only once the 10:05 entry ages out after 11:05.
            if (hourlyAttempts.Count >= 10)
            {
                _platformAppConfig.LogWarning($"Hourly email rate limit exceeded for {emailAddress}");
                return false;
            }
        }
        
        // Check daily limit (max 50 emails per day per address)
        if (_cache.TryGetValue<List<DateTime>>(dailyKey, out var dailyAttempts))
        {
            var cutoff = DateTime.UtcNow.AddDays(-1);
            dailyAttempts!.RemoveAll(time => time < cutoff);
            
            // Checked only after the hourly limit passes; a send needs both.
            if (dailyAttempts.Count >= 50)
            {
                _platformAppConfig.LogWarning($"Daily email rate limit exceeded for {emailAddress}");
                return false;
            }
        }
        
        }
        // Everything above runs synchronously; Task.FromResult only satisfies the async signature.
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Appends one shared timestamp to both lists and stores them again.
    /// </summary>
    public async Task RecordEmailSentAsync(string emailAddress, string emailType)
    {
        var normalizedEmail = emailAddress.ToLowerInvariant();
        var now = DateTime.UtcNow;
        
        lock (RateLimitLock)
        {
        // Update hourly tracking
        var hourlyKey = $"email_rate_limit_hourly_{normalizedEmail}";
        if (!_cache.TryGetValue<List<DateTime>>(hourlyKey, out var hourlyAttempts))
        {
            hourlyAttempts = new List<DateTime>();
        }
        hourlyAttempts!.Add(now);
        // Each Set restarts the absolute expiration from now. The hourly list therefore lives
        // until an hour after the latest send, and older entries inside it are pruned only by
        // CanSendEmailAsync.
        _cache.Set(hourlyKey, hourlyAttempts, TimeSpan.FromHours(1));
        
        // Update daily tracking
        var dailyKey = $"email_rate_limit_daily_{normalizedEmail}";
        if (!_cache.TryGetValue<List<DateTime>>(dailyKey, out var dailyAttempts))
        {
            dailyAttempts = new List<DateTime>();
        }
        dailyAttempts!.Add(now);
        // Same pattern with a one-day window; a list of 50 entries blocks further sends until the
        // oldest is more than a day old.
        _cache.Set(dailyKey, dailyAttempts, TimeSpan.FromDays(1));
        }
        
        await Task.CompletedTask;
    }

    #endregion
}
