namespace TorroZo.Biz.Shipping;

/// <summary>One parcel of a shipment: weight in kilograms, sides in centimetres, declared value.</summary>
public sealed class Parcel
{
    public decimal WeightKg { get; set; }

    public decimal LengthCm { get; set; }

    public decimal WidthCm { get; set; }

    public decimal HeightCm { get; set; }

    public decimal DeclaredValue { get; set; }
}
