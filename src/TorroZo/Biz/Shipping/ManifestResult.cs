namespace TorroZo.Biz.Shipping;

/// <summary>The result of manifesting shipments (no carrier supports manifests yet).</summary>
public sealed class ManifestResult
{
}
