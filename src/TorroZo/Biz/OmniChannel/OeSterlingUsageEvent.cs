namespace TorroZo.Biz.OmniChannel;

/// <summary>An amount an OeSterling account spent on one event; a reversed event counts for nothing.</summary>
public class OeSterlingUsageEvent : BaseEntity
{
    public string AccountId { get; set; } = string.Empty;

    public string EventType { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public DateTime EventDate { get; set; }

    public bool IsReversed { get; set; }
}
