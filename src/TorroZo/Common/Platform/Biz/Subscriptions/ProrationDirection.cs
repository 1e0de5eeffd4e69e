namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>Whether a tier change's proration is charged, credited, or not made.</summary>
public enum ProrationDirection
{
    None,
    Charge,
    Credit
}
