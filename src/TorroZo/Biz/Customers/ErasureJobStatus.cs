namespace TorroZo.Biz.Customers;

/// <summary>Where a customer erasure job stands.</summary>
public enum ErasureJobStatus
{
    Queued,
    Processing,
    Completed,
    Failed
}
