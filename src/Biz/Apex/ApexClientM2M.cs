/*
 * Pairs an access token with its UTC expiry time, and describes the JSON body of a token reply by
 * binding its snake_case field names to properties.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorroZo.Biz.Apex;
using TorroZo.Common.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TorroZo.Services.Platform.Biz.Apex;

internal sealed record ApexM2MTokenState(
    string AccessToken,
    DateTime ExpiresAtUtc);

internal sealed class ApexTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; }

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; }

    /// <summary>
    /// If the reply has no expires_in field, the deserializer leaves 900 from this initializer in
    /// place.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; } = 900;
}
