/*
 * Declares the JSON shapes exchanged for provisioning: one request body and two response bodies.
 * Each property maps to a snake_case wire name through JsonPropertyName, which takes precedence
 * over the camelCase naming in the client's serializer options.
 */
using System.Text.Json.Serialization;

namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>
/// Merchant provisioning request sent to Apex. Carries TorroZo's own business key (<see cref="ExternalId"/>) and
/// display metadata.
/// </summary>
public class ApexMerchantProvisioningRequest
{
    /// <summary>TorroZo-side business id (Apex's <c>external_id</c>).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("external_id")]
    public string ExternalId { get; set; } = string.Empty;

    /// <summary>
    /// Optional; when null, the client's WhenWritingNull setting leaves it out of the request.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("metadata")]
    public Dictionary<string, string>? Metadata { get; set; }
}

/// <summary>Acknowledgement returned by Apex when a provisioning request is accepted or replayed.</summary>
public class ApexProvisioningSubmission
{
    [System.Text.Json.Serialization.JsonPropertyName("request_id")]
    public string? RequestId { get; set; }

    /// <summary>Apex lifecycle state.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// This is the value a caller passes to GetProvisioningStatusAsync, which screens it before
    /// polling.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status_url")]
    public string? StatusUrl { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("local_id")]
    public string? LocalId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("external_id")]
    public string? ExternalId { get; set; }
}

/// <summary>
/// Provisioning status poll result.
/// </summary>
public class ApexProvisioningStatus
{
    /// <summary>
    /// Every field is nullable because the response is deserialised as received and nothing here
    /// requires any of them.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("request_id")]
    public string? RequestId { get; set; }

    /// <summary>
    /// Apex provisioning state; the supported vocabulary is owned by Apex.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("state")]
    public string? State { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("merchant_id")]
    public string? MerchantId { get; set; }

    /// <summary>
    /// A status poll can return its own status URL, which can serve as the target of the next poll.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status_url")]
    public string? StatusUrl { get; set; }

    /// <summary>
    /// Null and an empty list stay distinct after deserialisation: null means the key was absent or
    /// was JSON null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("blockers")]
    public List<string>? Blockers { get; set; }
}
