namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>How much to add to (or, negative, take from) a lead's score.</summary>
public class UpdateLeadScoreRequest
{
    public int ScoreChange { get; set; }
}
