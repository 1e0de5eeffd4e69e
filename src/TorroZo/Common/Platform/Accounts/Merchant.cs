namespace TorroZo.Common.Platform.Accounts;

/// <summary>A merchant's account on the platform.</summary>
public class Merchant : BaseEntity
{
}
