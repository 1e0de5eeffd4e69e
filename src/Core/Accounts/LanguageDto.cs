namespace TorroZo.Services.Platform.Core.Accounts;

/// <summary>A language in the merchant context.</summary>
public class LanguageDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string NativeName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
}
