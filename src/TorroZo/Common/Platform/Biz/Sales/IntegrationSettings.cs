namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>How a sales channel is connected.</summary>
public class IntegrationSettings
{
}
