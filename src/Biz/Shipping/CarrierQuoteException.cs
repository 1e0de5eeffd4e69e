/*
 * Defines an exception that keeps the failing carrier's code, HTTP status and reply body as
 * properties and also writes the code and status into its message text.
 */
namespace TorroZo.Services.Platform.Biz.Shipping
{
    /// <summary>
    /// Thrown by a carrier quote client when the upstream carrier returns an HTTP
    /// error.
    /// </summary>
    public class CarrierQuoteException : Exception
    {
        public string CarrierCode { get; }
        public int    HttpStatusCode { get; }
        public string? ResponseBody { get; }

        /// <summary>
        /// The base message gets both values appended, so message "Quote failed", carrier "ab" and
        /// status 503 yield "Quote failed [carrier=ab;status=503]".
        /// </summary>
        public CarrierQuoteException(string carrierCode, int httpStatusCode, string message, string? responseBody = null)
            : base($"{message} [carrier={carrierCode};status={httpStatusCode}]")
        {
            CarrierCode    = carrierCode;
            HttpStatusCode = httpStatusCode;
            ResponseBody   = responseBody;
        }
    }
}
