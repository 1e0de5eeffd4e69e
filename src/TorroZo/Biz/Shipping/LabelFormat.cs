namespace TorroZo.Biz.Shipping;

/// <summary>The format of a shipping label; <see cref="ZebraZpl"/> is another name for <see cref="Zpl"/>.</summary>
public enum LabelFormat
{
    Pdf,
    Zpl,
    Png,
    ZebraZpl = Zpl
}
