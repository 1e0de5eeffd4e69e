namespace TorroZo.Common.Exceptions;

/// <summary>Thrown when a business rule refuses the operation.</summary>
public class BusinessLogicException : Exception
{
    public BusinessLogicException(string message) : base(message)
    {
    }
}
