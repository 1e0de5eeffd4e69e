namespace TorroZo.Biz.Finance;

/// <summary>An after-sale event that escalates a promoted product's commission.</summary>
public enum CommissionEscalationEventType
{
    Refund,
    Complaint,
    PartialRefund
}
