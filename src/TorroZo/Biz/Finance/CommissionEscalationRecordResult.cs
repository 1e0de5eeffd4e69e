namespace TorroZo.Biz.Finance;

/// <summary>An escalation event applied to a commission record: whether it was new, and the record after it.</summary>
public sealed record CommissionEscalationRecordResult(bool Recorded, CommissionSaleState State);
