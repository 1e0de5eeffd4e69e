namespace TorroZo.Biz.Shipping;

/// <summary>One service level a carrier quoted for a shipment.</summary>
public sealed record RateQuote(
    string CarrierCode,
    string ServiceCode,
    string ServiceName,
    decimal Amount,
    string Currency,
    string? DeliveryEstimate,
    int EstimatedDeliveryDays,
    Incoterm? Incoterm,
    decimal? QuotedDuties,
    decimal? QuotedTaxes,
    RateSource Source);
