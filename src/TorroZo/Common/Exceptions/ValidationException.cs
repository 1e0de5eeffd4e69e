namespace TorroZo.Common.Exceptions;

/// <summary>Thrown when the input breaks a validation rule.</summary>
public class ValidationException : Exception
{
    public ValidationException(string message) : base(message)
    {
    }
}
