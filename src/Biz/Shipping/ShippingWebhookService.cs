/*
 * Accepts one signed carrier tracking notification and records it against the matching shipment.
 * IngestAsync follows a fixed order: normalize the carrier code, decrypt that carrier's webhook
 * secret, verify the HMAC signature over the raw body, parse the JSON, claim a replay key, find
 * the shipment by tracking number, apply the event and save. The signature is checked before any
 * parsing, and the replay key is claimed before any shipment is read or written (and given back
 * when the event is not saved, so the carrier's retry is taken). Every rejection
 * is recorded by audit helpers that catch their own failures. ApplyEvent is static and internal
 * and is also used by the polling path.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform.Biz.Security;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Verifies, replay-protects and ingests carrier tracking notifications into the
/// tenant shipment tracking history (FR-TRK-01/02).
/// Every inbound delivery must carry a valid HMAC-SHA256 signature and a never
/// previously seen replay key (NFR-4, FR-TRK-02); only then is the tracking
/// history mutated. The delivery's shipment is resolved by tracking number
/// across tenants. Webhook secrets are decrypted just-in-time and never
/// logged. Every security event is audited without secrets and with
/// sensitive fields redacted.
/// </summary>
public class ShippingWebhookService : IScopedService
{
    /// <summary>
    /// Web defaults bind camelCase JSON property names without regard to case, for example
    /// "trackingNumber" to TrackingNumber.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// MarkProcessedAsync's boolean result is treated as "first time seen"; false is handled as a
    /// replay.
    /// </summary>
    private readonly IShippingWebhookSignatureRepository _replayRepository;
    private readonly ICarrierConfigRepository _carrierConfigRepository;
    private readonly IShipmentRepository _shipmentRepository;
    private readonly ILogger<ShippingWebhookService> _logger;
    private readonly IAuditService _auditService;

    private const string AuditCategory = "Shipping";

    public ShippingWebhookService(
        IShippingWebhookSignatureRepository replayRepository,
        ICarrierConfigRepository carrierConfigRepository,
        IShipmentRepository shipmentRepository,
        ILogger<ShippingWebhookService> logger,
        IAuditService auditService)
    {
        _replayRepository = replayRepository;
        _carrierConfigRepository = carrierConfigRepository;
        _shipmentRepository = shipmentRepository;
        _logger = logger;
        _auditService = auditService;
    }

    /// <summary>
    /// Signature guard (NFR-4): accepts a delivery only when its signature
    /// authenticates the raw payload with the carrier's webhook secret.
    /// Signatures may be base64 (default) or hex, optionally prefixed with
    /// "sha256=". Malformed or missing material is rejected without ever
    /// echoing the secret or signature.
    /// </summary>
    public static bool VerifySignature(string payload, string signature, string secret)
    {
        // Any blank input fails before hashing, so an unsigned delivery or an empty secret never
        // verifies.
        if (string.IsNullOrWhiteSpace(payload) ||
            string.IsNullOrWhiteSpace(signature) ||
            string.IsNullOrWhiteSpace(secret))
        {
            return false;
        }

        // The expected HMAC is computed over the UTF-8 bytes of the body exactly as received.
        // Parsing and re-serializing the payload first would change the bytes and break
        // verification.
        var secretBytes = Encoding.UTF8.GetBytes(secret);
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var expectedHash = HMACSHA256.HashData(secretBytes, payloadBytes);

        byte[] providedHash;
        try
        {
            // Surrounding whitespace and a "sha256=" prefix in any letter case are removed before
            // decoding.
            var candidate = signature.Trim();
            if (candidate.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate["sha256=".Length..];
            }

            // Hex is chosen only when every character is a hex digit and the length is even;
            // everything else is decoded as base64. A SHA-256 hex signature has 64 characters and
            // decodes to 32 bytes. A base64 one has 44 characters ending in "=", which is not a
            // hex digit, so it takes the base64 branch.
            providedHash = candidate.All(Uri.IsHexDigit) && candidate.Length % 2 == 0
                ? Convert.FromHexString(candidate)
                : Convert.FromBase64String(candidate);
        }
        catch (FormatException)
        {
            // Invalid hex or base64 means failure, not an exception. A signature that is only
            // "sha256=" leaves an empty string, which decodes as hex to zero bytes and fails the
            // length check below.
            return false;
        }

        // FixedTimeEquals compares the whole content in constant time, so how long the comparison
        // takes does not reveal how many leading bytes matched.
        return providedHash.Length == expectedHash.Length &&
               CryptographicOperations.FixedTimeEquals(providedHash, expectedHash);
    }

    /// <summary>
    /// Verifies, replay-protects and ingests one carrier tracking delivery
    /// (FR-TRK-01). Throws <see cref="UnauthorizedAccessException"/> when the
    /// signature fails — with a security audit record carrying no secret
    /// material; <see cref="ArgumentException"/> for an unusable delivery;
    /// <see cref="InvalidOperationException"/> when no webhook secret is
    /// configured, the delivery's replay key was already processed, the
    /// delivery matches no known shipment or the tracking history cannot be
    /// persisted.
    /// </summary>
    public async Task<ShipmentEvent> IngestAsync(
        string carrierCode, string payload, string? signature)
    {
        // With no usable carrier code, the audit record uses the literal "unknown" as the carrier.
        if (string.IsNullOrWhiteSpace(carrierCode))
        {
            await LogPayloadRejectedAsync("unknown");
            throw new ArgumentException("Carrier code is required", nameof(carrierCode));
        }

        if (string.IsNullOrWhiteSpace(payload))
        {
            // normalizedCarrierCode is computed only after this check, so the same
            // trim-and-lowercase is applied inline here.
            await LogPayloadRejectedAsync(carrierCode.Trim().ToLowerInvariant());
            throw new ArgumentException("Webhook payload is required", nameof(payload));
        }

        // For example, " XY " becomes "xy", which is then used for the config lookup, the replay
        // key, the shipment lookup and every log and audit entry.
        var normalizedCarrierCode = carrierCode.Trim().ToLowerInvariant();
        var secret = await ResolveWebhookSecretAsync(normalizedCarrierCode);

        // Null covers a missing, inactive or empty config and a failed decryption. All of these
        // reject the delivery before the signature is checked.
        if (secret == null)
        {
            await LogPayloadRejectedAsync(normalizedCarrierCode);
            throw new InvalidOperationException(
                $"No webhook secret configured for carrier '{normalizedCarrierCode}' (BR-16-013 fail-closed)");
        }

        // A missing signature header becomes an empty string, which VerifySignature rejects.
        if (!VerifySignature(payload, signature ?? string.Empty, secret))
        {
            _logger.LogWarning(
                "Shipping webhook signature verification failed for carrier {Carrier}",
                normalizedCarrierCode);

            await LogSecurityAuditAsync("ShippingWebhookSignatureRejected", normalizedCarrierCode);

            throw new UnauthorizedAccessException("Webhook signature verification failed");
        }

        CarrierTrackingNotification? notification;
        try
        {
            // The body is parsed only after it is authenticated. An unknown status name also
            // raises JsonException through the enum converter and is reported as a malformed
            // payload.
            notification = JsonSerializer.Deserialize<CarrierTrackingNotification>(payload, JsonOptions);
        }
        catch (JsonException)
        {
            await LogPayloadRejectedAsync(normalizedCarrierCode);
            throw new ArgumentException("Malformed webhook payload", nameof(payload));
        }

        // A body that is the JSON literal null deserializes to null without throwing, so it needs
        // its own check.
        if (notification == null)
        {
            await LogPayloadRejectedAsync(normalizedCarrierCode);
            throw new ArgumentException("Malformed webhook payload", nameof(payload));
        }

        if (string.IsNullOrWhiteSpace(notification.TrackingNumber))
        {
            await LogPayloadRejectedAsync(normalizedCarrierCode);
            throw new ArgumentException("Webhook payload carries no tracking number", nameof(payload));
        }

        // The key is derived only after the payload has proven usable, so unsigned or malformed
        // deliveries never claim a key. Byte-identical bodies from the same carrier give the same
        // key.
        var replayKey = ComputeReplayKey(secret, normalizedCarrierCode, payload);
        var accepted = await _replayRepository.MarkProcessedAsync(
            normalizedCarrierCode, replayKey, DateTime.UtcNow);

        if (!accepted)
        {
            _logger.LogInformation(
                "Shipping webhook replay rejected for carrier {Carrier}", normalizedCarrierCode);

            await LogSecurityAuditAsync("ShippingWebhookReplayRejected", normalizedCarrierCode);

            throw new InvalidOperationException("Webhook replay detected");
        }

        // Cross-tenant resolution by tracking number
        Shipment? shipment;
        // A lookup failure is audited and logged, and then the original exception is rethrown with
        // "throw;" so its stack trace is kept.
        try
        {
            // The lookup uses tracking number and normalized carrier code, with no tenant filter;
            // the matched shipment defines the tenant.
            shipment = await _shipmentRepository.GetByTrackingNumberAsync(
                notification.TrackingNumber, normalizedCarrierCode);
        }
        catch (Exception ex)
        {
            await LogPayloadRejectedAsync(normalizedCarrierCode);
            await ReleaseReplayKeyAsync(normalizedCarrierCode, replayKey);

            _logger.LogError(ex,
                "Failed to resolve shipping webhook shipment for carrier {Carrier}",
                normalizedCarrierCode);
            throw;
        }

        if (shipment == null)
        {
            await LogPayloadRejectedAsync(normalizedCarrierCode);
            await ReleaseReplayKeyAsync(normalizedCarrierCode, replayKey);

            throw new InvalidOperationException(
                $"No shipment found for tracking number {notification.TrackingNumber}");
        }

        // A missing status falls back to the shipment's current status, so the event is recorded
        // but cannot change the status; a missing time becomes the moment of receipt.
        var shipmentEvent = new ShipmentEvent
        {
            TrackingNumber = notification.TrackingNumber,
            CarrierCode = normalizedCarrierCode,
            Status = notification.Status ?? shipment.ShipmentStatus,
            Location = notification.Location,
            Description = notification.Description,
            OccurredAt = notification.OccurredAt ?? DateTime.UtcNow,
            Source = ShipmentEventSource.Webhook,
        };

        ApplyEvent(shipment, shipmentEvent);

        bool persisted;
        try
        {
            // Save errors are handled like lookup errors: audited, logged and rethrown unchanged.
            // A false result is handled separately below.
            persisted = await _shipmentRepository.UpdateFromWebhookAsync(shipment);
        }
        catch (Exception ex)
        {
            await LogPayloadRejectedAsync(normalizedCarrierCode);
            await ReleaseReplayKeyAsync(normalizedCarrierCode, replayKey);

            _logger.LogError(ex,
                "Failed to persist shipping webhook event for carrier {Carrier}",
                normalizedCarrierCode);
            throw;
        }

        if (!persisted)
        {
            await LogPayloadRejectedAsync(normalizedCarrierCode);
            await ReleaseReplayKeyAsync(normalizedCarrierCode, replayKey);

            throw new InvalidOperationException(
                $"Failed to persist webhook event onto shipment {shipment.Id}");
        }

        _logger.LogInformation(
            "Shipping webhook ingested: {Carrier} {Tracking} → {Status} ({Description})",
            normalizedCarrierCode, shipmentEvent.TrackingNumber,
            shipmentEvent.Status, shipmentEvent.Description);

        return shipmentEvent;
    }

    /// <summary>
    /// Idempotently appends a tracking event to the shipment's event stream and
    /// advances the display status forward (never backward). An event is a
    /// duplicate when its tracking number, status and occurrence time all
    /// match an event already recorded — making re-delivery a no-op.
    /// </summary>
    internal static void ApplyEvent(Shipment shipment, ShipmentEvent shipmentEvent)
    {
        // An event is a duplicate when its tracking number matches without regard to case, its
        // status is the same and the two times are less than a second apart. For example,
        // 10:00:00.2 and 10:00:00.9 differ by 0.7 s and are a duplicate, while 10:00:00 and
        // 10:00:01 differ by exactly 1 s and both are kept.
        var duplicate = shipment.Events.Any(e =>
            string.Equals(e.TrackingNumber, shipmentEvent.TrackingNumber, StringComparison.OrdinalIgnoreCase) &&
            e.Status == shipmentEvent.Status &&
            Math.Abs((e.OccurredAt - shipmentEvent.OccurredAt).TotalSeconds) < 1);

        if (!duplicate)
        {
            shipment.Events.Add(shipmentEvent);
        }

        // The rank must be strictly greater. Booked (3) moves to Exception (4), but Delivered (5)
        // stays when a Cancelled (5) event arrives, and InTransit and Exception, both 4, never
        // replace each other.
        if (StatusRank(shipmentEvent.Status) > StatusRank(shipment.ShipmentStatus))
        {
            shipment.ShipmentStatus = shipmentEvent.Status;
        }

        // The timestamp is updated even for a duplicate that changed nothing else.
        shipment.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Statuses not listed rank 0, so an event with such a status can never advance a shipment.
    /// </summary>
    private static int StatusRank(ShipmentStatus status) => status switch
    {
        ShipmentStatus.Draft => 0,
        ShipmentStatus.ShippingRaised => 1,
        ShipmentStatus.RateLocked => 2,
        ShipmentStatus.Booked => 3,
        ShipmentStatus.InTransit => 4,
        ShipmentStatus.Delivered => 5,
        ShipmentStatus.Cancelled => 5,
        ShipmentStatus.Exception => 4,
        _ => 0
    };

    /// <summary>
    /// Decrypts the carrier's configured webhook secret (never logged). Returns
    /// null when no secret is configured or it cannot be decrypted, so the
    /// fail-closed path rejects the delivery (BR-16-013).
    /// </summary>
    private async Task<string?> ResolveWebhookSecretAsync(string carrierCode)
    {
        // The config is read at platform level by carrier code alone, so every tenant shares one
        // webhook secret per carrier.
        var config = await _carrierConfigRepository.GetPlatformAsync(carrierCode);

        if (config == null || !config.IsActive || string.IsNullOrEmpty(config.EncryptedWebhookSecret))
        {
            return null;
        }

        try
        {
            // Any exception from decryption is logged with only the carrier code and turned into
            // null, so the caller rejects the delivery.
            return DataProtector.Unprotect(config.EncryptedWebhookSecret);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to decrypt webhook secret for carrier {Carrier}", carrierCode);
            return null;
        }
    }

    /// <summary>
    /// Deterministic per-delivery replay key (NFR-4). Computed from the carrier's
    /// webhook secret plus carrier code plus raw payload — carriers may retry a
    /// delivery with the same payload, so keying on the raw request body means
    /// every distinct body gets its own key while a retried delivery is detected.
    /// </summary>
    public static string ComputeReplayKey(string secret, string carrierCode, string payload)
    {
        // The carrier code and a newline are placed before the body, so the same body sent under
        // two carriers gives two different keys. Because the HMAC is keyed with the secret, a
        // stored key cannot be recomputed without the secret. The result is 64 uppercase hex
        // characters.
        var bodyBytes = Encoding.UTF8.GetBytes(carrierCode + "\n" + payload);
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), bodyBytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Records the webhook security event (rejected signature, replay) in the
    /// audit log. The payload, signature and secret are intentionally
    /// omitted from the event data since they are secrets.
    /// </summary>
    private async Task LogSecurityAuditAsync(string eventType, string carrierCode)
    {
        // Audit failures are logged and not rethrown, so the caller still throws its own rejection
        // exception.
        try
        {
            // Only the event type and carrier code change between calls; the other arguments are
            // fixed text and flags.
            await _auditService.LogAsync(
                AuditCategory,
                eventType,
                "ShippingWebhook",
                carrierCode,
                "reject",
                false,
                "Webhook rejected",
                "Sensitive webhook material redacted");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to record {EventType} security audit event for carrier {Carrier}",
                eventType, carrierCode);
        }
    }

    private async Task ReleaseReplayKeyAsync(string carrierCode, string replayKey)
    {
        // Like the audit helpers, a failure here is only logged, so the delivery's own error is
        // the one the caller sees.
        try
        {
            await _replayRepository.ReleaseAsync(carrierCode, replayKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to release shipping webhook replay key for carrier {Carrier}", carrierCode);
        }
    }

    /// <summary>
    /// Records payload rejection without tracking numbers or shipment details,
    /// to avoid leaking them in the audit log (NFR-9).
    /// </summary>
    private async Task LogPayloadRejectedAsync(string carrierCode)
    {
        // Every payload rejection writes the same event type and text whatever the cause, so a
        // missing carrier, bad JSON, an unknown shipment or a failed save look the same in the
        // audit log except for the carrier code.
        try
        {
            await _auditService.LogAsync(
                AuditCategory,
                "ShippingWebhookPayloadRejected",
                "ShippingWebhook",
                carrierCode,
                "reject",
                false,
                "Payload rejected for uniform anonymous response",
                "Sensitive webhook material redacted");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to record ShippingWebhookPayloadRejected security audit event for carrier {Carrier}",
                carrierCode);
        }
    }

    /// <summary>
    /// Body of a delivery. Status is read from enum names through the string converter, and every
    /// field is nullable so that missing values reach the explicit checks and fallbacks in
    /// IngestAsync.
    /// </summary>
    private sealed class CarrierTrackingNotification
    {
        public string? TrackingNumber { get; set; }

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ShipmentStatus? Status { get; set; }

        public string? Location { get; set; }

        public string? Description { get; set; }

        public DateTime? OccurredAt { get; set; }
    }
}
