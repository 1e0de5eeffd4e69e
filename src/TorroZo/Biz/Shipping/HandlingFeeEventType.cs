namespace TorroZo.Biz.Shipping;

/// <summary>The transactional events a handling fee is charged at.</summary>
public enum HandlingFeeEventType
{
    OrderAcceptance,
    ShipmentCreation,
    ReturnInitiation,
    ReturnRejection
}
