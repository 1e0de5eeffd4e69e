namespace TorroZo.Biz.Billing;

/// <summary>
/// Ternary runtime answer for "may this tenant do X right now?".
/// <see cref="EntitlementState.Unknown"/> is a first-class value a caller MUST
/// branch on.
/// </summary>
public enum EntitlementState
{
    /// <summary>The evaluator could not determine an answer.</summary>
    Unknown = 0,

    /// <summary>Definitively not permitted.</summary>
    Denied = 1,

    /// <summary>Permitted.</summary>
    Allowed = 2,
}
