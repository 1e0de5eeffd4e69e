namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>How a sales channel is kept in step.</summary>
public class SyncSettings
{
}
