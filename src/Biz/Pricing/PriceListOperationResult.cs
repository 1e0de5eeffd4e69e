/*
 * Reports a tenant price list lookup as one of three outcomes: a found list, a failure message, or
 * not found, each built by a factory.
 */
using TorroZo.Biz.Pricing;

namespace TorroZo.Services.Platform.Biz.Pricing;

/// <summary>
/// Result of a tenant-scoped customer price list operation. A non-null price
/// list with no error is the success case; <see cref="IsNotFound"/> marks a
/// price list that does not exist for the tenant or that belongs to another
/// tenant (BR-07).
/// </summary>
public record PriceListOperationResult(
    PriceList? PriceList,
    string? Error = null,
    bool IsNotFound = false)
{
    /// <summary>True when the operation succeeded and the price list was found.</summary>
    public bool Success => PriceList != null && string.IsNullOrEmpty(Error);

    public static PriceListOperationResult Ok(PriceList priceList) =>
        new(priceList, null, false);

    /// <summary>
    /// Fail leaves IsNotFound false, so callers can tell a general failure apart from a missing
    /// list.
    /// </summary>
    public static PriceListOperationResult Fail(string error) =>
        new(null, error, false);

    /// <summary>
    /// NotFound also sets an error message, so Success is false and callers must test IsNotFound to
    /// single this case out.
    /// </summary>
    public static PriceListOperationResult NotFound() =>
        new(null, "Price list not found", true);
}
