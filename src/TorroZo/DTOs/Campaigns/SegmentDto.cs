namespace TorroZo.DTOs.Campaigns;

/// <summary>A named audience segment of the campaign segmentation catalogue.</summary>
public class SegmentDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
}
