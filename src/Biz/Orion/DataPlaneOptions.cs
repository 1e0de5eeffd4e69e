namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>The data-plane settings (nexus:dataPlane): the analytics table and how many days its rows are kept (0 keeps them).</summary>
public class DataPlaneOptions
{
    public string AnalyticsTable { get; set; } = string.Empty;

    public int RetentionDays { get; set; }

    /// <summary>Throws when the analytics table is not set.</summary>
    public void EnsureConfigured()
    {
        if (string.IsNullOrWhiteSpace(AnalyticsTable))
            throw new InvalidOperationException("The data plane is not configured: nexus:dataPlane:analyticsTable is not set.");
    }
}
