namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>What a sales channel keeps in step with its platform.</summary>
public class SyncSettings
{
    public bool OrderSyncEnabled { get; set; }

    public bool InventorySyncEnabled { get; set; }
}
