/*
 * Wraps the outcome of a price-list assignment operation in a record whose three factory methods
 * produce its only intended states: an assignment with no error, an error with no assignment, or a
 * not-found error flagged by IsNotFound.
 */
using TorroZo.Biz.Pricing;

namespace TorroZo.Services.Platform.Biz.Pricing
{
    /// <summary>
    /// Result of assigning or looking up a price-list assignment. Follows the established
    /// Success / IsNotFound / Error shape so API callers can distinguish 404 (not found) from a
    /// validation failure.
    /// </summary>
    /// <param name="Assignment">The assignment returned by the operation, if any</param>
    /// <param name="Error">Error message when the operation failed</param>
    /// <param name="IsNotFound">True when the target assignment record was missing</param>
    public record PriceListAssignmentOperationResult(
        PriceListAssignment Assignment,
        string Error = null,
        bool IsNotFound = false)
    {
        /// <summary>
        /// Success needs both a non-null assignment and an empty error, so Fail and NotFound
        /// results are never successful, and neither is Ok(null).
        /// </summary>
        public bool Success => Assignment != null && string.IsNullOrEmpty(Error);

        /// <summary>Create a successful operation result</summary>
        public static PriceListAssignmentOperationResult Ok(PriceListAssignment assignment)
        {
            return new PriceListAssignmentOperationResult(assignment);
        }

        /// <summary>Create a failure operation result</summary>
        public static PriceListAssignmentOperationResult Fail(string error)
        {
            return new PriceListAssignmentOperationResult(null, error);
        }

        /// <summary>Create a not-found operation result</summary>
        public static PriceListAssignmentOperationResult NotFound()
        {
            // A not-found result still carries an error text, so callers that only check Error
            // treat it as a failure; IsNotFound is what tells it apart.
            return new PriceListAssignmentOperationResult(null,
                "Price list assignment not found", IsNotFound: true);
        }
    }
}
