/*
 * Carries one carrier's decrypted credential fields together with the account mode and sandbox
 * flag; CarrierCredentialVault builds it on decryption and callers read fields through Get.
 */
using TorroZo.Biz.Shipping;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Decrypted runtime credentials for one carrier integration call.
/// </summary>
public sealed class CarrierCredentials
{
    /// <summary>Carrier code this credential set belongs to.</summary>
    public string CarrierCode { get; init; } = string.Empty;

    /// <summary>Platform or customer (BYO) credential source for audit.</summary>
    public CarrierAccountMode AccountMode { get; init; }

    /// <summary>True when the credential targets a carrier sandbox environment.</summary>
    public bool IsSandbox { get; init; }

    /// <summary>Credential fields keyed by name (e.g. accountId, token, secret).</summary>
    public Dictionary<string, string> Fields { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Get a credential field value; null when absent.</summary>
    public string? Get(string key)
    {
        // The lookup follows the dictionary's comparer, which is case-insensitive for both the
        // default and the vault-built dictionaries, so "Token" finds "token".
        return Fields.TryGetValue(key, out var value) ? value : null;
    }
}
