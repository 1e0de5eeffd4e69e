namespace TorroZo.Biz.Shipping;

/// <summary>A return-label booking request (no carrier supports returns yet).</summary>
public sealed class ReturnBookingRequest
{
}
