using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorroZo.Biz.Apex;

/// <summary>The verdict of <see cref="ApexWebhookSignatureVerifier"/> on one delivery.</summary>
public sealed record ApexWebhookSignatureResult(bool IsValid, string? RejectionReason);

/// <summary>
/// Checks an Apex webhook signature header of the form <c>t=&lt;unix seconds&gt;,v1=&lt;hex&gt;</c>, where
/// the hex is HMAC-SHA256 with the signing secret over <c>"&lt;t&gt;.&lt;raw body&gt;"</c>. The time must lie
/// within the replay window of now; several v1 values may be given (one must match).
/// </summary>
public static class ApexWebhookSignatureVerifier
{
    public static ApexWebhookSignatureResult Verify(string payload, string signatureHeader, string secret, int replayWindowSeconds)
    {
        if (string.IsNullOrWhiteSpace(signatureHeader))
            return new(false, "Signature header is missing.");
        var parts = signatureHeader.Split(',', StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToList();
        var timestamp = parts.FirstOrDefault(p => p[0] == "t")?[1];
        if (!long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
            return new(false, "Signature timestamp is missing or malformed.");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > replayWindowSeconds)
            return new(false, "Signature timestamp is outside the replay window.");

        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{timestamp}.{payload}"));
        var matches = parts.Where(p => p[0] == "v1").Any(p =>
        {
            try { return CryptographicOperations.FixedTimeEquals(expected, Convert.FromHexString(p[1])); }
            catch (FormatException) { return false; }
        });
        return matches ? new(true, null) : new(false, "Signature does not match the payload.");
    }
}
