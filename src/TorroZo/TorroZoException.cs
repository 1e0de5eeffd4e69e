namespace TorroZo;

/// <summary>
/// A platform error with a machine-readable code and the HTTP status it maps to.
/// </summary>
public class TorroZoException : Exception
{
    public TorroZoException(string message, string errorCode, Exception? innerException = null, int statusCode = 500)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    public string ErrorCode { get; }

    public int StatusCode { get; }
}
