namespace TorroZo.DTOs.Tenant;

/// <summary>Changes to a tenant; a null or empty field leaves the stored value as it is.</summary>
public class TenantUpdateDto
{
    public string? Name { get; set; }

    public string? Domain { get; set; }

    public string? Plan { get; set; }

    public string? Status { get; set; }

    public List<string>? Features { get; set; }

    public Dictionary<string, long>? Limits { get; set; }
}
