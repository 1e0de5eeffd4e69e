/*
 * Holds the outcome of one ProcessExpiringTrialsAsync run: its start and end times, the counts of
 * expired, warned and failed subscriptions, and their ids as strings.
 */
namespace TorroZo.Services.Platform.Biz.Subscriptions;

/// <summary>
/// Result of processing expiring trials
/// </summary>
public class TrialExpirationResult
{
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public int ExpiredCount { get; set; }
    public int WarnedCount { get; set; }
    /// <summary>
    /// Counts failures from both passes, while FailedSubscriptionIds receives ids only from the
    /// expiry pass.
    /// </summary>
    public int FailedCount { get; set; }
    public List<string> ExpiredSubscriptionIds { get; set; } = new();
    public List<string> WarnedSubscriptionIds { get; set; } = new();
    public List<string> FailedSubscriptionIds { get; set; } = new();
}
