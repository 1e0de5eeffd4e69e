/*
 * Holds one preview recipient's email, first and last names, and a separate Name field.
 */
namespace TorroZo.DTOs.Campaigns;

/// <summary>One recipient of a segment preview.</summary>
public class PreviewContactDto
{
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
