namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>How a sales channel connects to its platform.</summary>
public class IntegrationSettings
{
}
