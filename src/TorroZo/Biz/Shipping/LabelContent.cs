namespace TorroZo.Biz.Shipping;

/// <summary>A rendered shipping label.</summary>
public sealed record LabelContent(byte[] Content, LabelFormat Format, string ContentType);
