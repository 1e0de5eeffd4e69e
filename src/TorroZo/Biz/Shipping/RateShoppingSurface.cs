namespace TorroZo.Biz.Shipping;

/// <summary>Who rates are shaped for: the customer's checkout or the admin's rate shopping.</summary>
public enum RateShoppingSurface
{
    Checkout,
    AdminRateShopping
}
