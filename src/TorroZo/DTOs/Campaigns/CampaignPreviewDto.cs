namespace TorroZo.DTOs.Campaigns;

/// <summary>The first recipients of a segment in an account, with the query that describes them.</summary>
public class CampaignPreviewDto
{
    public string SegmentKey { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public List<PreviewContactDto> Contacts { get; set; } = [];
    public string ExecutedSql { get; set; } = string.Empty;
    public int ReturnedCount { get; set; }
    public int MaxPreview { get; set; }
}
