/*
 * Rewrites failed audit rows that record an access refusal before they reach a caller who is not a
 * platform operator. Project passes operator pages through unchanged and maps every row of other
 * pages through Redact. Redact keeps successful rows and failures that are not refusals, and
 * returns a copy with neutral Details and ErrorMessage for refusals.
 */
using TorroZo.Common.Platform.Biz.Audit;

namespace TorroZo.Services.Platform.Audit;

/// <summary>
/// Shapes <see cref="AuditLog"/> rows before they leave the service boundary.
///
/// <para>
/// The outcome of a denied access (NotFound vs CrossTenantDenied) is only shown
/// to platform operators. For anyone else the distinction would confirm that a
/// probed record exists in another tenant and name the tenant that holds it,
/// so failed rows whose details are recognisably a refusal are rewritten to a
/// neutral not-found outcome.
/// </para>
/// </summary>
public static class AuditLogTenantView
{
    /// <summary>
    /// Shapes a page of audit rows for a caller, decided by what they are
    /// authorised to read. Platform operators get the rows unchanged; every
    /// other caller gets each row passed through <see cref="Redact"/>.
    /// </summary>
    public static IReadOnlyList<AuditLog> Project(IReadOnlyList<AuditLog> items, bool isPlatformOperator)
    {
        ArgumentNullException.ThrowIfNull(items);

        if (isPlatformOperator)
        {
            // Operators receive the same list instance, not a copy.
            return items;
        }

        // The result is a new list, but rows that need no change are the same objects as the
        // input.
        return items.Select(Redact).ToList();
    }

    /// <summary>
    /// Returns <paramref name="entry"/> with its access-denial outcome withheld,
    /// or the entry itself when no denial outcome is present.
    /// </summary>
    public static AuditLog Redact(AuditLog entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Successful rows are never rewritten, whatever their Details contain.
        if (entry.Success)
        {
            return entry;
        }

        var recordedAccessDenial = AuditDenialDetails.LooksLikeRefusal(entry.Details);

        if (!recordedAccessDenial)
        {
            // A failure that is not a recognisable access refusal (a validation
            // error, an erasure message) carries no tenant-existence signal.
            return entry;
        }

        // A copy is changed so the original row keeps its recorded outcome; both CrossTenantDenied
        // and NotFound refusals then read outcome=NotFound.
        var redacted = entry.ShallowCopy();
        redacted.Details = "outcome=NotFound";
        redacted.ErrorMessage = "Request refused.";
        return redacted;
    }
}
