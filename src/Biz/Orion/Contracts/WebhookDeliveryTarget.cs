namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>A webhook endpoint an event is fanned out to.</summary>
public class WebhookDeliveryTarget
{
}
