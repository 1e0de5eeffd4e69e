using System.Text.Json.Serialization;

namespace TorroZo.Common.Platform.Security;

/// <summary>The combined "torrozo" claim of a contact's access token.</summary>
public record ContactClaimsApi(
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("outlet_id")] string OutletId,
    [property: JsonPropertyName("platform_roles")] string[] Roles,
    [property: JsonPropertyName("modules")] string[] Modules,
    [property: JsonPropertyName("permissions")] string[] Permissions);
