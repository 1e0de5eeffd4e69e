/*
 * Renders three kinds of HTML account email (password reset, email verification, security alert)
 * and sends them over SMTP with a per-recipient rate limit. Each public Send method builds its
 * body through a matching Generate method, logs, then hands off to SendEmailAsync. SendEmailAsync
 * checks CanSendEmailAsync, reads SMTP settings from environment variables on every call, sends,
 * and only after a successful send calls RecordEmailSentAsync. The send history lives in the
 * injected memory cache as lists of UTC send times keyed by lower-cased address, guarded by a
 * static lock. Every failure path returns false instead of throwing.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Accounts;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace TorroZo.Services.Platform.Accounts;

public class EmailNotificationService : IOEliteService
{
    /// <summary>
    /// Holds mutable List&lt;DateTime&gt; entries that are pruned and appended in place, so every
    /// reader of these keys works on the same list objects.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly PlatformAppConfig _platformAppConfig;
    /// <summary>
    /// Static, so one lock serialises rate-limit access across every instance of this service in
    /// the process, not just this one.
    /// </summary>
    private static readonly object _rateLimitLock = new object();

    public EmailNotificationService(IMemoryCache cache, PlatformAppConfig platformAppConfig)
    {
        _cache = cache;
        _platformAppConfig = platformAppConfig;
    }

    /// <summary>
    /// Any exception while rendering or logging is caught here and reported as false;
    /// SendEmailAsync turns its own send errors into false the same way, so callers only ever see a
    /// bool.
    /// </summary>
    public async Task<bool> SendPasswordResetEmailAsync(Contact contact, string resetToken, string resetUrl)
    {
        try
        {
            var emailContent = GeneratePasswordResetEmail(contact, resetToken, resetUrl);
            _platformAppConfig.LogInformation($"Password reset email for {contact.PrimaryEmail}");
            return await SendEmailAsync(contact.PrimaryEmail, "Reset Your Password", emailContent);
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Failed to send password reset email to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    /// <summary>
    /// User-supplied parts are HTML-encoded before they go into the template, so names or URLs
    /// containing markup characters cannot change the HTML structure.
    /// </summary>
    private string GeneratePasswordResetEmail(Contact contact, string resetToken, string resetUrl)
    {
        // First and last name are joined with a space and trimmed, so a contact with only one of
        // the two gets no stray leading or trailing space.
        var userName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
        // The link is resetUrl plus ?token= and the token, so resetUrl is expected to carry no
        // query string of its own; HTML-encoding then lets it sit inside the single-quoted href
        // attribute.
        var resetLink = WebUtility.HtmlEncode($"{resetUrl}?token={resetToken}");
        // Used only in the email wording; nothing in this class checks or enforces token expiry.
        var expirationTime = 15; // minutes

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

        <p>Hi {userName},</p>

        <p>We received a request to reset your password. Click the button below to set a new password:</p>

        <div style='text-align: center; margin: 30px 0;'>
            <a href='{resetLink}'
               style='background-color: #007bff; color: white; padding: 12px 30px;
                      text-decoration: none; border-radius: 5px; display: inline-block;'>
                Reset Password
            </a>
        </div>

        <p><strong>This link will expire in {expirationTime} minutes.</strong></p>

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

    /// <summary>
    /// Same flow as the reset email: render, log, send, and turn any exception into false.
    /// EmailVerificationService calls it with the raw token and a URL ending in /verify-email.
    /// </summary>
    public async Task<bool> SendEmailVerificationAsync(Contact contact, string verificationToken, string verificationUrl)
    {
        try
        {
            var emailContent = GenerateEmailVerificationEmail(contact, verificationToken, verificationUrl);
            _platformAppConfig.LogInformation($"Email verification for {contact.PrimaryEmail}");
            return await SendEmailAsync(contact.PrimaryEmail, "Verify Your Email Address", emailContent);
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Failed to send email verification to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    /// <summary>
    /// The 24-hour wording in the body matches the expiry that EmailVerificationService stores with
    /// the token hash.
    /// </summary>
    private string GenerateEmailVerificationEmail(Contact contact, string verificationToken, string verificationUrl)
    {
        var userName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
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

        <p>Hi {userName},</p>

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

    /// <summary>
    /// alertType appears in the log line and, in two forms, in the body.
    /// </summary>
    public async Task<bool> SendSecurityAlertAsync(Contact contact, string alertType, string details)
    {
        try
        {
            var emailContent = GenerateSecurityAlertEmail(contact, alertType, details);
            _platformAppConfig.LogInformation($"Security alert sent to {contact.PrimaryEmail}: {alertType}");
            return await SendEmailAsync(contact.PrimaryEmail, "Security Alert", emailContent);
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError($"Failed to send security alert to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    private string GenerateSecurityAlertEmail(Contact contact, string alertType, string details)
    {
        var userName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
        var alertTypeText = WebUtility.HtmlEncode(alertType);
        // The lower-cased copy reads inside the sentence "We detected ... on your account", while
        // the original casing is shown in the Alert Type row.
        var alertTypeLowerText = WebUtility.HtmlEncode(alertType.ToLower());
        var detailsText = WebUtility.HtmlEncode(details);
        // Taken when the body is rendered, not when the reported event happened, and always shown
        // in UTC.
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

        <p>Hi {userName},</p>

        <p>We detected {alertTypeLowerText} on your account:</p>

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

    /// <summary>
    /// Order matters here: the rate limit is checked first so refused mail never opens a
    /// connection, then configuration is loaded, then the message is sent. Only a send that
    /// completes without throwing is recorded, so failed attempts do not use up the recipient's
    /// quota.
    /// </summary>
    private async Task<bool> SendEmailAsync(string toEmail, string subject, string htmlContent)
    {
        try
        {
            // Check rate limiting before sending
            if (!await CanSendEmailAsync(toEmail, subject))
            {
                _platformAppConfig.LogWarning($"Email rate limited for {toEmail}");
                return false;
            }

            // Read from the environment on each send, so changed variables apply to the next
            // email; null means a value failed to parse.
            var smtpConfig = GetSmtpConfiguration();
            if (smtpConfig == null)
            {
                _platformAppConfig.LogError("SMTP configuration not found");
                return false;
            }

            // A new client per message, disposed when the method ends; the 30-second timeout
            // bounds how long one send can block before the SmtpException handler below takes
            // over.
            using var smtpClient = new SmtpClient(smtpConfig.Host, smtpConfig.Port)
            {
                Credentials = new NetworkCredential(smtpConfig.Username, smtpConfig.Password),
                EnableSsl = smtpConfig.EnableSsl,
                Timeout = 30000 // 30 seconds
            };

            // The body is sent as HTML only, with no plain-text alternative view.
            using var mailMessage = new MailMessage
            {
                From = new MailAddress(smtpConfig.FromEmail, smtpConfig.FromName),
                Subject = subject,
                Body = htmlContent,
                IsBodyHtml = true
            };

            // One recipient per message; a malformed address makes Add throw a FormatException,
            // which the general catch logs and turns into false.
            mailMessage.To.Add(toEmail);

            await smtpClient.SendMailAsync(mailMessage);

            // Record successful send for rate limiting
            await RecordEmailSentAsync(toEmail, subject);

            _platformAppConfig.LogInformation($"Email successfully sent to {toEmail} with subject: {subject}");
            return true;
        }
        catch (SmtpException smtpEx)
        {
            // The SMTP status code is logged so server rejections can be told apart from other
            // failures.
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
    /// Returns null only when SMTP_PORT or SMTP_ENABLE_SSL holds a value that int.Parse or
    /// bool.Parse rejects; unset variables fall back to defaults instead.
    /// </summary>
    private SmtpConfiguration? GetSmtpConfiguration()
    {
        try
        {
            // Defaults are host localhost, port 587, SSL on, empty credentials; bool.Parse accepts
            // "true" or "false" in any letter case but not "1" or "yes".
            return new SmtpConfiguration
            {
                Host = Environment.GetEnvironmentVariable("SMTP_HOST") ?? "localhost",
                Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "587"),
                Username = Environment.GetEnvironmentVariable("SMTP_USERNAME") ?? "",
                Password = Environment.GetEnvironmentVariable("SMTP_PASSWORD") ?? "",
                EnableSsl = bool.Parse(Environment.GetEnvironmentVariable("SMTP_ENABLE_SSL") ?? "true"),
                FromEmail = Environment.GetEnvironmentVariable("SMTP_FROM_EMAIL") ?? "noreply@torrozo.com",
                FromName = Environment.GetEnvironmentVariable("SMTP_FROM_NAME") ?? "TorroZo System"
            };
        }
        catch (Exception ex)
        {
            _platformAppConfig.LogError("Error loading SMTP configuration", ex);
            return null;
        }
    }

    /// <summary>
    /// Check if we can send an email to the specified address (rate limiting check)
    /// </summary>
    public async Task<bool> CanSendEmailAsync(string emailAddress, string emailType)
    {
        // At most 10 sends in any rolling hour and 50 in any rolling 24 hours per address.
        const int HOURLY_LIMIT = 10;
        const int DAILY_LIMIT = 50;

        // Lower-casing makes differently cased spellings of one address share a single quota.
        var normalizedEmail = emailAddress.ToLowerInvariant();
        var hourlyKey = $"email_rate_limit_hourly_{normalizedEmail}";
        var dailyKey = $"email_rate_limit_daily_{normalizedEmail}";

        // Pruning and counting happen under the same static lock that RecordEmailSentAsync holds
        // while appending, because both touch the same cached lists.
        lock (_rateLimitLock)
        {
            // Check hourly limit
            if (_cache.TryGetValue(hourlyKey, out List<DateTime>? hourlyAttempts))
            {
                // Sliding window: with 10 recorded sends and the oldest 61 minutes ago, pruning
                // leaves 9 and the send is allowed; if all 10 fall within the hour the send is
                // refused.
                var cutoff = DateTime.UtcNow.AddHours(-1);
                // This also trims the list stored in the cache, since the cache holds this same
                // list object.
                hourlyAttempts!.RemoveAll(t => t < cutoff);
                if (hourlyAttempts.Count >= HOURLY_LIMIT)
                {
                    _platformAppConfig.LogWarning($"Hourly email rate limit exceeded for {emailAddress}");
                    return false;
                }
            }

            // Check daily limit
            if (_cache.TryGetValue(dailyKey, out List<DateTime>? dailyAttempts))
            {
                // Pruned against a 24-hour cutoff the same way; both windows must pass for the
                // send to go ahead.
                var cutoff = DateTime.UtcNow.AddDays(-1);
                dailyAttempts!.RemoveAll(t => t < cutoff);
                if (dailyAttempts.Count >= DAILY_LIMIT)
                {
                    _platformAppConfig.LogWarning($"Daily email rate limit exceeded for {emailAddress}");
                    return false;
                }
            }
        }

        // The lock block cannot contain an await, so the whole check runs synchronously and the
        // result is only wrapped in a Task.
        return await Task.FromResult<bool>(true);
    }

    /// <summary>
    /// Record that an email was sent (for rate limiting tracking)
    /// </summary>
    public async Task RecordEmailSentAsync(string emailAddress, string emailType)
    {
        var normalizedEmail = emailAddress.ToLowerInvariant();
        var now = DateTime.UtcNow;

        lock (_rateLimitLock)
        {
            // Track hourly attempts
            var hourlyKey = $"email_rate_limit_hourly_{normalizedEmail}";
            // A missing entry, from a first send or from expiry after a quiet hour, starts a fresh
            // list.
            if (!_cache.TryGetValue(hourlyKey, out List<DateTime>? hourlyAttempts))
            {
                hourlyAttempts = new List<DateTime>();
            }

            hourlyAttempts!.Add(now);
            // Setting with a TimeSpan restarts expiry at one hour from now, so the entry lives
            // while sends keep arriving; old times inside it are removed by the pruning in
            // CanSendEmailAsync, not by expiry.
            _cache.Set(hourlyKey, hourlyAttempts, TimeSpan.FromHours(1));

            // Track daily attempts
            var dailyKey = $"email_rate_limit_daily_{normalizedEmail}";
            if (!_cache.TryGetValue(dailyKey, out List<DateTime>? dailyAttempts))
            {
                dailyAttempts = new List<DateTime>();
            }

            dailyAttempts!.Add(now);
            // Same pattern for the day window: the entry expires one day after the latest send.
            _cache.Set(dailyKey, dailyAttempts, TimeSpan.FromDays(1));
        }

        await Task.CompletedTask;
    }
}

/// <summary>
/// GetSmtpConfiguration sets every property, so these initialisers matter only for instances built
/// elsewhere.
/// </summary>
public class SmtpConfiguration
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool EnableSsl { get; set; } = true;
    public string FromEmail { get; set; } = string.Empty;
    public string FromName { get; set; } = string.Empty;
}
